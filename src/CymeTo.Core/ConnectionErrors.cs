/*
 * Reduces raw connection error text to a stable code and turns that code into a short user message
 * in English or Russian. Code takes the leading token of an error string, and Message switches on
 * that token. SocketCode narrows socket failures to either a resource-exhaustion code or the
 * generic "connection.failed". Codes are matched exactly and case-sensitively, and several codes
 * share one message. Any code not listed, including an empty one, gets the generic advice to copy
 * the diagnostics log.
 */
using System.Net.Sockets;

namespace CymeTo.Core;

/// <summary>Maps stable validation codes to the two supported user languages.</summary>
public static class ConnectionErrors
{
    /// <summary>Return a short operational code instead of an OS pointer or device identity.</summary>
    public static string SocketCode(SocketError code) => code is
        SocketError.TooManyOpenSockets or SocketError.NoBufferSpaceAvailable
        ? "network.socket-resources" : "connection.failed";

    /// <summary>
    /// Null becomes an empty string. Split with a count of 2 keeps everything before the first
    /// colon, so detail after it never reaches the code match. For example, " native.revoked :
    /// server said no" trims to "native.revoked". Text without a colon is returned whole but
    /// trimmed, while an empty string or one starting with a colon gives an empty code. Letter case
    /// is kept, so "Native.Revoked" matches no case in Message.
    /// ConnectionAttemptDiagnostics.ErrorCode runs this same extraction before validating the code
    /// against its own pattern.
    /// </summary>
    public static string Code(string? error) => (error ?? "")
        .Split(':', 2)[0].Trim();

    /// <summary>
    /// Takes the full error string rather than a code, so a caller can pass service error text
    /// unchanged and the extraction happens here. For example, SocketCode turns TooManyOpenSockets
    /// into "network.socket-resources", which maps to the socket-allocation advice. A
    /// ConnectionRefused error instead becomes "connection.failed", which no case names, so the
    /// user sees the generic message.
    /// </summary>
    public static string Message(string? error, string language)
    {
        // Only the exact value "en" selects English; every other value, including "EN" or an
        // unexpected tag, gets the Russian text.
        var en = language == "en";
        // Expiry, traffic-limit and disabled states each accept a native and a subscription form
        // mapped to the same text. The adapter-identity, tunnel-release and tunnel-readiness
        // groups also share messages. For example, "subscription.expired: 2" and
        // "native.account-expired" both show the renewal text. A new code must be added here, to a
        // group or as its own case, or users see the generic fallback. Each case chooses its
        // language separately, so every case needs both branches.
        return Code(error) switch
        {
            "native.bypass-maintenance" => en
                ? "Allowlist bypass is under maintenance. Turn bypass off for regular VPN. Connections on allowlisted-only networks are temporarily unavailable. Your subscription and settings are preserved."
                : "Обход белых списков на техработах. Выключите обход для обычного VPN. В сети с белыми списками подключение пока недоступно. Подписка и настройки сохранены.",
            "native.update-required" => en
                ? "This CymeTo version is no longer supported. Update the app in Settings. Your subscription and settings are preserved."
                : "Эта версия CymeTo больше не поддерживается. Обновите приложение в настройках. Подписка и ваши настройки сохранены.",
            "core.execution-denied" => en
                ? "Windows blocked the VPN core from starting. Changing countries will not help. Send Diagnostics to support; do not disable Windows protection."
                : "Windows запретила запуск VPN-ядра. Смена страны не поможет. Отправьте диагностику в поддержку; отключать защиту Windows не нужно.",
            "native.account-expired" or "subscription.expired" => en
                ? "Your subscription expired. Renew it in the bot, then refresh."
                : "Срок подписки истёк. Продлите её в боте и обновите подписку.",
            "native.account-limited" or "subscription.limited" => en
                ? "Traffic limit reached. Check your plan and reset date in the bot."
                : "Лимит трафика исчерпан. Проверьте тариф и дату сброса в боте.",
            "subscription.disabled" or "native.account-disabled" => en
                ? "Your subscription is disabled. Contact support."
                : "Подписка отключена. Обратитесь в поддержку.",
            "native.revoked" => en
                ? "Subscription access was denied. Check its expiry date and this device in the bot, then refresh the subscription. Windows security settings do not need to be changed."
                : "Доступ по подписке отклонён. Проверьте срок подписки и это устройство в боте, затем обновите подписку. Менять защиту Windows не нужно.",
            "network.socket-resources" => en
                ? "Windows could not allocate a network socket. Close unused network-heavy apps and retry. If it persists, restart Windows and send Diagnostics to support. Reinstalling the VPN component is not required."
                : "Windows не смогла выделить сетевой сокет. Закройте ненужные приложения с активной загрузкой и повторите. Если ошибка останется, перезагрузите Windows и отправьте диагностику в поддержку. Переустановка VPN-компонента не требуется.",
            "native.unauthorized" => en
                ? "Subscription access could not be confirmed. Check the subscription in the bot, then refresh it."
                : "Не удалось подтвердить доступ по подписке. Проверьте её в боте и обновите в приложении.",
            "native.rate-limited" => en ? "Too many requests. Wait a minute and retry." : "Слишком много запросов. Подождите минуту и повторите подключение.",
            "native.no-route" or "native.unavailable" => en
                ? "No working route could be verified. Retry or select another country. Copy Diagnostics if it persists."
                : "Не удалось подтвердить рабочий маршрут. Повторите подключение или выберите другую страну. Если ошибка останется, скопируйте диагностику.",
            "native.expired" or "native.cancelled" => en
                ? "Network conditions or route data changed during the check. Retry connecting."
                : "Во время проверки изменились сеть или данные маршрутов. Повторите подключение.",
            "native.format" => en
                ? "The routing service returned invalid data. The configuration was not accepted. Copy Diagnostics for support."
                : "Сервис маршрутов вернул некорректные данные. Конфигурация не принята. Скопируйте диагностику в поддержку.",
            "network.adapter-setup-failed" => en
                ? "Windows could not create the VPN device, including after one automatic retry. Restart the PC and retry. If it persists, send Diagnostics to support. Do not remove other VPN adapters or disable Windows security."
                : "Windows не смогла создать VPN-адаптер даже после одного автоматического повтора. Перезагрузите ПК и повторите. Если ошибка останется, отправьте диагностику в поддержку. Удалять чужие VPN-адаптеры или отключать защиту Windows не нужно.",
            "network.tun-conflict" or "network.other-vpn" => en
                ? "Another virtual adapter captures internet routes. Disable its full-tunnel / exit-node mode, then retry. Its settings have not been changed. LAN-only connections may stay on."
                : "Другой виртуальный адаптер перехватывает маршруты в интернет. Выключите у него полный туннель / exit node и повторите. Его настройки не изменены. LAN-соединения можно оставить.",
            "network.adapter-in-use" or "network.adapter-identity" => en
                ? "Could not identify the previous VPN adapter safely. Restart Windows. If it happens again, copy Diagnostics for support."
                : "Не удалось безопасно определить старый VPN-адаптер. Перезагрузите Windows. Если ошибка повторится, скопируйте диагностику для поддержки.",
            "network.restart-required" or "core.stop-timeout" or "network.adapter-removal-vetoed" or "network.adapter-cleanup-timeout" => en
                ? "Windows has not released the previous tunnel. Restart the PC before reconnecting."
                : "Windows не освободила предыдущий туннель. Перезагрузите ПК перед повторным подключением.",
            "network.no-uplink" => en
                ? "No working internet route was found. Check Wi-Fi or Ethernet, then reconnect."
                : "Не найден рабочий маршрут в интернет. Проверьте Wi-Fi или кабель и подключитесь снова.",
            "network.query-failed" => en
                ? "Windows could not return the network adapter list. Copy Diagnostics for support. No adapters were removed by this check."
                : "Windows не смогла вернуть список сетевых адаптеров. Скопируйте диагностику для поддержки. Эта проверка не удаляла адаптеры.",
            "network.https-failed" => en
                ? "Internet access through VPN could not be verified. Retry or send Diagnostics to support."
                : "Не удалось проверить интернет через VPN. Повторите подключение или отправьте диагностику в поддержку.",
            "network.tun-dns-failed" => en
                ? "The VPN server responds, but DNS in the system tunnel did not respond in time. Send Diagnostics to support."
                : "VPN-сервер отвечает, но DNS в системном туннеле не ответил вовремя. Отправьте диагностику в поддержку.",
            "network.tun-tcp-failed" => en
                ? "The VPN server responds, but Windows could not establish a connection through the system tunnel. Send Diagnostics to support."
                : "VPN-сервер отвечает, но Windows не смогла установить соединение через системный туннель. Отправьте диагностику в поддержку.",
            "network.tun-https-failed" => en
                ? "The tunnel accepts connections, but HTTPS traffic could not be verified. Send Diagnostics to support."
                : "Туннель принимает соединения, но HTTPS-трафик не проходит проверку. Отправьте диагностику в поддержку.",
            "network.tun-not-ready" or "network.routes-dns-not-ready" or "core.exited" => en
                ? "The network component could not prepare the tunnel. Copy Diagnostics for support."
                : "Системный компонент не смог подготовить туннель. Скопируйте диагностику для поддержки.",
            "connection.busy" => en ? "A connection operation is already in progress. Wait for it to finish." : "Подключение уже обрабатывается. Дождитесь завершения.",
            _ => en ? "Could not connect. Open Diagnostics in Settings and copy the log for support." : "Не удалось подключиться. Откройте диагностику в настройках и скопируйте журнал для поддержки.",
        };
    }
}

/*
 * Maps installer stages to process exit codes and back. For a given code it produces a diagnostic
 * line and a localized user message. A failing stage exits with 100 plus its enum value. Describe
 * and Message subtract that same offset, so both depend on FailureCode's encoding staying
 * unchanged.
 */
namespace CymeTo.Core;

public static class InstallerOutcome
{
    /// <summary>
    /// Offsets by 100, keeping failures away from 0, which Describe treats as success. For example,
    /// a stage with value 3 exits with 103.
    /// </summary>
    public static int FailureCode(InstallStage stage) => 100 + (int)stage;

    public static string Describe(int exitCode)
    {
        // The cast always succeeds and can yield a value that names no member, which is why the
        // next line checks Enum.IsDefined.
        var stage = (InstallStage)(exitCode - 100);
        // Zero is tested before the stage lookup. Code 105 maps to the member with value 5, if one
        // exists. Code 42 gives stage -58, which is undefined, so it is labelled unknown.
        var label = exitCode == 0 ? "complete" : Enum.IsDefined(stage) ? stage.ToString() : "unknown";
        // The code is printed as eight uppercase hex digits, so 103 becomes 0x00000067 and -1
        // becomes 0xFFFFFFFF.
        return $"installer.exit; code=0x{exitCode:X8}; stage={label}; contract=1";
    }

    public static string Message(int exitCode, string language)
    {
        // Only the exact string "en" selects English. Any other value, including "EN" or null,
        // falls back to Russian.
        string T(string ru, string en) => language == "en" ? en : ru;
        // Several stages share one message. Undefined stages, unlisted stages and exit code 0 all
        // reach the default arm, so passing 0 returns the generic setup-failure text.
        return (InstallStage)(exitCode - 100) switch
        {
            InstallStage.Privileges => T(
                "Windows не разрешила установить VPN-компонент. Нажмите «Подключиться» ещё раз и подтвердите запрос Windows. Если компьютер рабочий, может понадобиться помощь администратора.",
                "Windows did not allow VPN component installation. Choose Connect again and approve the Windows request. On a work computer, you may need your administrator’s help."),
            InstallStage.Ownership => T(
                "Не удалось подтвердить, что VPN-компонент принадлежит этому пользователю Windows. Откройте приложение под пользователем, который его установил, или обратитесь в поддержку. Чужая установка не изменена.",
                "The VPN component could not be verified as belonging to this Windows account. Open the app as the user who installed it, or contact support. Another user’s installation has not been changed."),
            InstallStage.Package or InstallStage.CopyPayload => T(
                "Не удалось проверить или скопировать файлы VPN-компонента. Повторно скачайте приложение в разделе «Обновления». Подписка и настройки сохранены.",
                "VPN component files could not be verified or copied. Download the app again in Updates. Your subscription and settings are preserved."),
            InstallStage.Driver or InstallStage.InstalledDriver => T(
                "Не удалось завершить проверку сетевого драйвера. Не отключайте защиту Windows. Откройте диагностику и отправьте журнал в поддержку — он содержит результат проверки.",
                "Network driver verification did not complete. Do not disable Windows protection. Open Diagnostics and send the log to support — it includes the verification result."),
            InstallStage.StopService => T(
                "Не удалось завершить работу VPN-компонента. Подождите немного и повторите подключение. Если ошибка останется, отправьте журнал из диагностики в поддержку.",
                "The VPN component could not be stopped. Wait briefly and retry connecting. If this persists, send the Diagnostics log to support."),
            InstallStage.StartService or InstallStage.Readiness => T(
                "VPN-компонент установлен, но пока не готов к подключению. Нажмите «Подключиться» ещё раз. Если ошибка повторится, откройте диагностику и отправьте журнал в поддержку.",
                "The VPN component is installed but not ready to connect. Choose Connect again. If this persists, open Diagnostics and send the log to support."),
            _ => T(
                "Windows не завершила настройку VPN-компонента. Нажмите «Подключиться», чтобы повторить. Если ошибка останется, отправьте журнал из диагностики в поддержку. Не отключайте защиту Windows.",
                "Windows could not finish VPN component setup. Choose Connect to retry. If this persists, send the Diagnostics log to support. Do not disable Windows protection.")
        };
    }
}

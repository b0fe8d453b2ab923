/*
 * Decides whether the app may run, given the user context and elevation state, and supplies
 * guidance text for the case where it may not.
 */
namespace CymeTo.Core;
public static class ElevatedLaunch
{
    /// <summary>
    /// Requires individualUser; an administrator passes only when tokenElevationType is 1.
    /// </summary>
    public static bool CanRun(bool individualUser, bool administrator, int? tokenElevationType) => individualUser && (!administrator || tokenElevationType == 1);
    /// <summary>
    /// Any language other than "en" gets the Russian text.
    /// </summary>
    public static string Guidance(string language) => language == "en" ? "Open CymeTo VPN with a normal double-click, without ‘Run as administrator’. Only the VPN component needs administrator approval. You can open the application folder below. No Windows settings need to be changed." : "Откройте CymeTo VPN обычным двойным щелчком, без «Запуск от имени администратора». Разрешение администратора нужно только VPN-компоненту. Ниже можно открыть папку приложения. Менять настройки Windows не нужно.";
}

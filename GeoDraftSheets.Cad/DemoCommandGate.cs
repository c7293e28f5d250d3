/*
 * Decides whether a command may run by checking the stored demo period under the user's local
 * application data folder. If that folder is not a rooted path, the store is skipped and the
 * status is treated as unavailable. A message for the resulting status is written to the
 * document's editor every time. Only the Active status lets the caller proceed.
 */
using System;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;

namespace GeoDraftSheets.Cad
{
    internal static class DemoCommandGate
    {
        internal static bool TryEnter(Document document, out string message)
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Each call builds a fresh store with the real UTC clock. Check takes the
            // cross-process lock and may also write the state file, so a command invocation always
            // touches disk.
            DemoTrialResult result = Path.IsPathRooted(root)
                ? new DemoTrialStore(Path.Combine(root, "GeoDraftSheets", "Trial"), () => DateTime.UtcNow).Check()
                : new DemoTrialResult(DemoTrialStatus.StateUnavailable);
            switch (result.Status)
            {
                case DemoTrialStatus.Active:
                    message = $"Демо ГеоДрафта. Дней осталось — {result.DaysLeft}. " +
                        $"Окончание {result.ExpiresUtc.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)} UTC.";
                    break;
                case DemoTrialStatus.Expired:
                    message = "Демонстрационный период ГеоДрафта (15 суток) закончился. Для продолжения установите полную версию ГеоДрафта.";
                    break;
                case DemoTrialStatus.ClockRollback:
                    message = "ГеоДрафт не может запустить демо. Системное время раньше времени последнего запуска. Проверьте дату и время Windows.";
                    break;
                case DemoTrialStatus.InvalidState:
                    message = "Данные демонстрационного периода ГеоДрафта повреждены. Команда недоступна. Обратитесь к поставщику.";
                    break;
                case DemoTrialStatus.Busy:
                    message = "ГеоДрафт проверяет демонстрационный срок в другом сеансе. Повторите команду через несколько секунд.";
                    break;
                default:
                    message = "Не удалось прочитать или сохранить срок демо ГеоДрафта в профиле Windows. Команда недоступна.";
                    break;
            }
            // The message is printed before returning, so callers only need the boolean and must
            // not print the outcome again.
            document.Editor.WriteMessage("\n" + message);
            return result.Status == DemoTrialStatus.Active;
        }
    }
}

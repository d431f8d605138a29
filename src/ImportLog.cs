/*
 * Write appends a line to a log file under the user's Personal folder and ignores any I/O failure.
 * Show displays an in-game message unless MuteGameMessages is set; it does not write to the file.
 */
using System;
using System.IO;
using TaleWorlds.Library;

namespace BLCharacterImport
{
    /// <summary>
    /// Appends timestamped lines to the mod log and shows in-game messages unless muted.
    /// </summary>
    internal static class ImportLog
    {
        public static bool MuteGameMessages;

        private static string FilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Mount and Blade II Bannerlord",
                "Configs",
                "BLCharacterImport.log");

        public static void Show(string text)
        {
            if (!MuteGameMessages)
                InformationManager.DisplayMessage(new InformationMessage(text));
        }

        public static void Write(string line)
        {
            try
            {
                // The timestamp has the time of day only, no date. Each call opens the file and
                // appends one line.
                File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}

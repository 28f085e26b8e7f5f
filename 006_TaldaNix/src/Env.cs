/*
 * Holds process-wide constants plus state set once by the static constructor: a user identifier
 * taken from the Windows SID, a number format with no decimal digits, and the workspace loaded
 * from an XML file next to the executable. The workspace file is held open with write access for
 * the program's lifetime, so CloseWorkspace can rewrite it in place through the same stream.
 * CloseWorkspace disposes that stream, so it is meant to run once, at shutdown.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Principal;
using System.Globalization;
using TaldaNix.Serialization;
using TaldaNix.Workspace;

namespace TaldaNix
{
    internal static class Env
    {
        // Window refreshing
        public const int FastRefreshInterval = 15;      // in milliseconds
        public const int SlowRefreshInterval = 250;     // in milliseconds

        // New window positioning
        public const int NewWindowOffset = 20;

        // SettingsService warning message level
        public const int AppSvcWarning = 5;

        // File extentions
        public const string SettingsFileExt = "cfg";
        public const string SchemeFileExt = "qss";
        public const string WindowFileExt = "qsw";
        public const string HistoryFileExt = "qsh";
        public const string CacheFileExt = "slc";
        private const string wsFileExt = "xws";

        // User identification
        public static readonly string Id;
        public static readonly uint UserId;

        // Culture settings
        public static readonly NumberFormatInfo BaseFormat;

        // Workspace manipulation
        private static readonly FileStream wsStream;
        public static readonly TaldaNixWorkspace Workspace;

        static Env()
        {
            // Init User-ID
            SecurityIdentifier userSID = WindowsIdentity.GetCurrent().User;
            byte[] data = new byte[userSID.BinaryLength];
            userSID.GetBinaryForm(data, 0);
            // The first SecurityIdentifier.MinBinaryLength bytes (revision, sub-authority count
            // and identifier authority) are skipped, so only the remaining sub-authority bytes are
            // Base64-encoded.
            Id = Convert.ToBase64String(data, 
                SecurityIdentifier.MinBinaryLength,
                data.Length - SecurityIdentifier.MinBinaryLength);
            // unchecked lets a negative hash code wrap into the upper uint range instead of
            // throwing in a checked build.
            UserId = unchecked((uint)(userSID.GetHashCode()));

            // Init number formatting
            BaseFormat = (NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();
            BaseFormat.NumberDecimalDigits = 0;

            // Prepare workspace folder and file
            try
            {
                string fileName = Path.ChangeExtension(Program.ExeFile, wsFileExt);
                try
                {
                    // FileShare.Read lets other processes read the file but not write it while
                    // this stream stays open.
                    wsStream = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                    XmlReader wsReader = null;
                    try
                    {
                        try
                        {
                            wsReader = XmlReader.Create(wsStream, 
                                new XmlReaderSettings() { CloseInput = false });
                            Workspace = (TaldaNixWorkspace)Serializer.Load(wsReader, typeof(TaldaNixWorkspace), TaldaNixWorkspace.Version);
                        }
                        catch(Exception e)
                        {
                            // A corrupt or incompatible file falls back to default settings; the
                            // file stays open and is overwritten when the workspace is closed.
                            Program.ShowMessage("Ошибка загрузки рабочего окружения:\n" + e.Message + 
                                "\nИспользованы исходные настройки.", System.Windows.MessageBoxImage.Exclamation);
                            Workspace = new TaldaNixWorkspace();
                        }
                    }
                    finally
                    {
                        if(wsReader != null) wsReader.Close();
                    }
                }
                catch(FileNotFoundException)
                {
                    // A missing file is created empty here, and the default workspace is written
                    // into it on close.
                    wsStream = File.Open(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    Workspace = new TaldaNixWorkspace();
                }
            }
            catch(Exception e)
            {
                // Any other failure returns early, so FinishInitialization is skipped and
                // Workspace stays null.
                Program.ShowMessage("Ошибка открытия файла рабочего окружения:\n" + e.Message, System.Windows.MessageBoxImage.Hand);
                return;
            }

            Finisher.FinishInitialization(typeof(TaldaNixWorkspace), Workspace);
        }

        public static void CloseWorkspace()
        {
            // The using block disposes wsStream whether or not saving succeeded.
            using(wsStream)
            {
                XmlWriter wsWriter = null;
                try
                {
                    // Truncating first leaves no bytes from a longer previous file after the new,
                    // possibly shorter XML.
                    wsStream.SetLength(0);  // Overwrite entire file
                    wsWriter = XmlWriter.Create(wsStream, new XmlWriterSettings() { Indent = true });
                    Serializer.Save(wsWriter, typeof(TaldaNixWorkspace), TaldaNixWorkspace.Version, Env.Workspace);
                }
                catch(Exception e)
                {
                    Program.ShowMessage("Ошибка сохранения рабочего окружения:\n" + e.Message, System.Windows.MessageBoxImage.Exclamation);
                }
                finally
                {
                    if(wsWriter != null) wsWriter.Close();
                }
            }
        }
    }
}

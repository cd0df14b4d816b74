using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace InstallJava
{
    internal static class Program
    {
        public enum BinaryType : uint
        {
            SCS_32BIT_BINARY = 0,
            SCS_64BIT_BINARY = 6,
            SCS_DOS_BINARY = 1,
            SCS_OS216_BINARY = 5,
            SCS_PIF_BINARY = 3,
            SCS_POSIX_BINARY = 4,
            SCS_WOW_BINARY = 2
        }

        static string logfile = "";
        static bool IsCancel = false;

        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            logfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InstallJava.log");

            var status = true;

            // one run
            while(true)
            {
                try
                {
                    // path Application
                    var path = Application.StartupPath;

                    // javaw
                    var files = new List<string>();

                    try
                    {
                        foreach (var drive in DriveInfo.GetDrives())
                        {
                            if (IsCancel)
                            {
                                break;
                            }

                            try
                            {
                                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                                {
                                    continue;
                                }

                                var rootDirectory = drive.Name;

                                GetFiles(ref files, rootDirectory, "javaw.exe");
                            }
                            catch { }
                        }
                    }
                    catch { }


                    if(IsCancel)
                    {
                        WriteProcessLog("is cancel");
                        status = false;
                        break;
                    }

                    if(files.Count == 0)
                    {
                        WriteProcessLog("javaw not found");
                        break;
                    }

                    // copy dll for each javaw
                    foreach(var fileJavaw in files)
                    {
                        if (IsCancel)
                        {
                            WriteProcessLog("is cancel");
                            status = false;
                            break;
                        }

                        try
                        {
                            try
                            {
                                WriteProcessLog($"START javaw: {fileJavaw}");


                                var binaryType = GetBinaryType(fileJavaw);
                                bool is64Bit = binaryType == BinaryType.SCS_64BIT_BINARY;


                                // java folder
                                var java_path = Path.GetDirectoryName(fileJavaw);

                                if (!java_path.EndsWith("bin"))
                                {
                                    WriteProcessLog("is not bin path");
                                    continue;
                                }

                                if (!File.Exists(Path.Combine(java_path, "java.dll")))
                                {
                                    WriteProcessLog("not found java.dll");
                                    continue;
                                }


                                var prop_path = Path.Combine(Path.GetDirectoryName(java_path), "lib");
                                if (!Directory.Exists(prop_path))
                                {
                                    WriteProcessLog("not found lib path");
                                    continue;
                                }

                                var ext_path = Path.Combine(prop_path, "ext");
                                if (!Directory.Exists(ext_path))
                                {
                                    WriteProcessLog("not found ext path");
                                    continue;
                                }

                                // files
                                string file_jab_dll;
                                string file_jawt_dll;

                                string file_access_bridge_jar;
                                string file_jaccess_jar;

                                if (is64Bit)
                                {
                                    file_jab_dll = Path.Combine(path, "JavaAccessBridge-64.dll");
                                    file_jawt_dll = Path.Combine(path, "JAWTAccessBridge-64.dll");

                                    file_access_bridge_jar = Path.Combine(path, "access-bridge-64.jar");
                                }
                                else
                                {
                                    file_jab_dll = Path.Combine(path, "JavaAccessBridge-32.dll");
                                    file_jawt_dll = Path.Combine(path, "JAWTAccessBridge-32.dll");

                                    file_access_bridge_jar = Path.Combine(path, "access-bridge-32.jar");
                                }
                                file_jaccess_jar = Path.Combine(path, "jaccess.jar");

                                // copy files
                                var jej_copy = Path.Combine(java_path, Path.GetFileName(file_jab_dll));
                                var jwt_copy = Path.Combine(java_path, Path.GetFileName(file_jawt_dll));
                                var ab_jar_copy = Path.Combine(ext_path, Path.GetFileName(file_access_bridge_jar));
                                var ja_jar_copy = Path.Combine(ext_path, Path.GetFileName(file_jaccess_jar));
                                var prop_copy = Path.Combine(prop_path, "accessibility.properties");
                                var prop_backup = Path.Combine(prop_path, "accessibility.properties.backup");

                                if (File.Exists(prop_backup))
                                {
                                    prop_backup = Path.Combine(prop_path, $"accessibility.properties_{DateTime.Now:yyyy_MM_dd_HH_mm_ss}.backup");
                                }

                                // copy dll
                                if (!FileCopy(file_jab_dll, jej_copy))
                                {
                                    WriteProcessLog("error copy JavaAccessBridge");
                                    continue;
                                }

                                if (!FileCopy(file_jawt_dll, jwt_copy))
                                {
                                    WriteProcessLog("error copy JAWTAccessBridge");
                                    continue;
                                }

                                if (!FileCopy(file_access_bridge_jar, ab_jar_copy))
                                {
                                    WriteProcessLog("error copy access_bridge");
                                    continue;
                                }

                                if (!FileCopy(file_jaccess_jar, ja_jar_copy))
                                {
                                    WriteProcessLog("error copy jaccess");
                                    continue;
                                }

                                // properties file not found - create new
                                if (!File.Exists(prop_copy))
                                {
                                    if(!CreateNewAccessibility(prop_copy))
                                    {
                                        WriteProcessLog("error create accessibility.properties");
                                    }
                                    continue;
                                }

                                // or edit exists properties file
                                FileCopy(prop_copy, prop_backup);

                                var lines = new List<string>();
                                lines.AddRange(File.ReadAllLines(prop_copy, Encoding.Default));

                                var index = 0;
                                for(index = 0;index < lines.Count;index++)
                                    if (lines[index].ToLower().Contains("assistive_technologies"))
                                    {
                                        break;
                                    }

                                if (index == lines.Count || lines[index].Trim().StartsWith("#") || lines[index].Trim().Contains("com.sun.java.accessibility.AccessBridge"))
                                {
                                    if (!CreateNewAccessibility(prop_copy))
                                    {
                                        WriteProcessLog("error create accessibility.properties");
                                    }
                                    continue;
                                }

                                lines[index] = lines[index].Trim() + ",com.sun.java.accessibility.AccessBridge";

                                try
                                {
                                    File.Delete(prop_copy);
                                }
                                catch
                                {
                                }

                                File.WriteAllLines(prop_copy, lines.ToArray(), Encoding.Default);
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            WriteProcessLog($"END javaw: {fileJavaw}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteProcessLog(ex);
                    status = false;
                }

                break;
            }

            if(status)
                MessageBox.Show("Установка выполнена успешно!", "InstallJava", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show("Ошибка установки! Проверьте файл лога:" + logfile, "InstallJava", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static void WriteProcessLog(string v)
        {
            File.AppendAllText(logfile, $"{DateTime.Now}: {v}" + Environment.NewLine);
        }
        private static void WriteProcessLog(Exception ex)
        {
            File.AppendAllText(logfile, $"{DateTime.Now}: {ex.Message} : {ex.StackTrace}" + Environment.NewLine);
        }

        static bool CreateNewAccessibility(string filename)
        {
            try
            {
                try
                {
                    File.Delete(filename);
                }
                catch
                {
                }

                var lines = new List<string>();
                lines.Add("#");
                lines.Add("# Load the Java Access Bridge class into the JVM");
                lines.Add("#");
                lines.Add("assistive_technologies=com.sun.java.accessibility.AccessBridge");

                File.WriteAllLines(filename, lines.ToArray(), Encoding.Default);

                return true;
            }
            catch
            {
                return false;
            }

        }

        static bool FileCopy(string filefrom, string fileto)
        {
            try
            {
                File.Delete(fileto);
            }
            catch { }

            try
            {
                File.Copy(filefrom, fileto);
            }
            catch { }

            return File.Exists(fileto);
        }

        static void GetFiles(ref List<string> result, string rootDirectory, string filePattern)
        {
            try
            {
                foreach (var file in Directory.GetFiles(rootDirectory, filePattern, SearchOption.TopDirectoryOnly))
                {
                    if (IsCancel)
                        return;

                    result.Add(file);
                }
            }
            catch { }

            try
            {
                var directories = Directory.GetDirectories(rootDirectory, "*.*", SearchOption.TopDirectoryOnly);

                foreach (var directory in directories)
                {
                    if (IsCancel)
                        return;

                    GetFiles(ref result, directory, filePattern);
                }
            }
            catch { }
        }

        static BinaryType GetBinaryType(string path)
        {
            try
            {
                using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    fileStream.Seek(0x3C, SeekOrigin.Begin);
                    using (var binaryReader = new BinaryReader(fileStream))
                    {
                        if (fileStream.Position + 4 > fileStream.Length) return BinaryType.SCS_DOS_BINARY;
                        var offset = binaryReader.ReadInt32();

                        fileStream.Seek(offset, SeekOrigin.Begin);
                        if (fileStream.Position + 4 > fileStream.Length) return BinaryType.SCS_DOS_BINARY;
                        var peHead = binaryReader.ReadUInt32();
                        if (peHead != 0x00004550) // "PE\0\0"
                            return BinaryType.SCS_DOS_BINARY;

                        if (fileStream.Position + 2 > fileStream.Length) return BinaryType.SCS_DOS_BINARY;
                        switch (binaryReader.ReadUInt16())
                        {
                            case 0x014C: // IMAGE_FILE_MACHINE_I386
                                return BinaryType.SCS_32BIT_BINARY;
                            case 0x8664: // IMAGE_FILE_MACHINE_AMD64
                                return BinaryType.SCS_64BIT_BINARY;
                        }
                        return BinaryType.SCS_DOS_BINARY;
                    }
                }
            }
            catch
            {
                return BinaryType.SCS_DOS_BINARY;
            }
        }
    }
}

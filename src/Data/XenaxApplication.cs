/*
 * Keeps an application as a list of text lines: Load reads a file into Application, and Save
 * writes Application back to FileName. The format checks and parseData overloads here report false
 * or do nothing, and JsonApplication overrides them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TransferXENAXData.Data
{
    public class XenaxApplication
    {
        private List<string> _application;
        private string _fileName;

        public List<string> Application
        {
            get => _application;
            protected set => _application = value;
        }

        public string FileName
        {
            get => _fileName;
            set => _fileName = value;
        }

        public virtual bool Save()
        {
            // Nothing is written while no file has been loaded or built, so an empty instance
            // never creates an empty file; that, and a file that can't be written, give false.
            return Application != null && CreateFileWriteLines(FileName);
        }

        /// <summary>
        /// Succeeds only if at least one non-empty line was read; a file that cannot be opened
        /// leaves Application as an empty list, not null.
        /// </summary>
        public virtual bool Load(string filePath)
        {
            Application = OpenFileReadLines(filePath);

            return Application.Count > 0;
        }

        public virtual bool IsJsonFormat()
        {
            return false;
        }

        public virtual bool IsLegacyFormat()
        {
            return false;
        }

        private static List<string> OpenFileReadLines(string filePath)
        {
            List<string> list = new List<string>();

            try
            {
                using (StreamReader streamReader = new StreamReader(filePath))
                {
                    // Splitting on both '\n' and '\r' turns each CRLF into an empty piece; empty
                    // pieces are dropped, so blank lines vanish too.
                    List<string> lines = streamReader.ReadToEnd().Split('\n', '\r').ToList();
                    foreach (string item in lines)
                        if (item != "") list.Add(item);
                }
            }
            catch (IOException)
            {
                // Any IOException, including a missing file or folder, yields an empty list.
                list.Clear();
            }

            return list;
        }

        private bool CreateFileWriteLines(string filePath)
        {
            try
            {
                // The folder is everything before the last backslash; a bare file name gives an
                // empty folder, and no directory is created.
                string[] parts = filePath.Split('\\');
                string folder = string.Join("\\", parts, 0, parts.Length - 1);
                if (!Directory.Exists(folder) && folder.Length > 0) Directory.CreateDirectory(folder);

                using (StreamWriter streamWriter = new StreamWriter(filePath))
                {
                    // Items are separated by line breaks, with none after the last one.
                    for (int i = 0; i < Application.Count; i++)
                    {
                        string item = Application[i];
                        if (i != Application.Count - 1)
                            streamWriter.WriteLine(item);
                        else
                            streamWriter.Write(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // A null FileName throws NullReferenceException at the Split and is reported as
                // false, like a write error.
                if (ex is IOException || ex is NullReferenceException) return false;

                throw ex;
            }

            return true;
        }

        public virtual void parseData(string data)
        {
        }

        public virtual void parseData(object fromXenax)
        {
        }

        public virtual void parseData(List<string> data)
        {
        }

        private static bool IsLegacyFormat(string filePath)
        {
            List<string> list = OpenFileReadLines(filePath);
            // Compares the file's first non-empty line with "IL".
            return list[0] == "IL";
        }
    }
}

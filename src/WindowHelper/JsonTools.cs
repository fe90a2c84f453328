/*
 * Returns a file's whole contents decoded as UTF-8. Because of OpenOrCreate, a missing file is
 * created empty and the result is an empty string.
 */
using System.IO;
using System.Text;

namespace DepthTransformer.WindowHelper
{
    public class JsonTools
    {
        public static string GetJsonFile(string filepath)
        {
            string JsonStr = string.Empty;
            using (FileStream fs = new FileStream(filepath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    JsonStr = sr.ReadToEnd();
                }
            }
            return JsonStr;
        }
    }
}

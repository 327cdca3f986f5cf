using System.Collections.Generic;
using System.Text;
using System.IO;

namespace com.brarivik.util.HttpRequestClientConsole
{
    /// <summary>
    /// Writes rows as CSV in Shift_JIS, overwriting any existing file. Every cell is wrapped in
    /// double quotes and followed by a comma, so each line ends with a trailing comma; quotes
    /// inside a cell are doubled.
    /// </summary>
    class CsvWriter
    {
        private StreamWriter streamWriter;

        private void openFile(string fileName)
        {
            streamWriter = new StreamWriter(fileName, false, Encoding.GetEncoding("Shift_JIS"));
        }

        private void closeFile()
        {
            streamWriter.Close();
        }

        public void writeCsv(string fileName, List<List<string>> csvDataList)
        {
            openFile(fileName);

            foreach (List<string> dataRow in csvDataList)
            {
                foreach (string cell in dataRow)
                {
                    streamWriter.Write("\"" + cell.Replace("\"", "\"\"") + "\",");
                }
                // CRLF row terminator; a row with no cells still produces an empty line.
                streamWriter.Write("\r\n");
            }

            closeFile();
        }
    }
}

/*
 * Writes a map list or a point array to a text file, replacing the file's contents. Every number
 * uses the invariant culture and the round-trip format, so parsing the text gives back the same
 * doubles.
 */
using System.Globalization;
using System.IO;
using System.Text;
using GALVOZO.CSharp.DataStruct;

namespace GALVOZO.DataIO
{
    /// <summary>
    /// 文本格式输出 (不随区域设置变化)
    /// </summary>
    public static class DataWriter
    {
        /// <summary>
        /// 栅格: "行 列", 一行 16 个矩阵值, 之后每行一行数据
        /// </summary>
        public static void Write(GALVOZOGridMapList mapList, string path)
        {
            StringBuilder text = new StringBuilder();
            foreach (GALVOZOGridMap map in mapList.GridMapList)
            {
                // Each map gets its own header, so several maps follow one another in one file.
                text.AppendLine(map.Param.Row + " " + map.Param.Col);
                text.AppendLine(string.Join(" ", System.Array.ConvertAll(map.Param.Mat, Format)));
                for (int i = 0; i < map.Param.Row; i++)
                {
                    string[] row = new string[map.Param.Col];
                    for (int j = 0; j < map.Param.Col; j++)
                    {
                        row[j] = Format(map.RawData[i, j]);
                    }
                    text.AppendLine(string.Join(" ", row));
                }
            }
            File.WriteAllText(path, text.ToString());
        }

        /// <summary>
        /// 点集: 每行 x,y,z
        /// </summary>
        public static void Write(QTINGPOINT[] points, string path)
        {
            StringBuilder text = new StringBuilder();
            foreach (QTINGPOINT point in points)
            {
                // The comma separators stay unambiguous because the invariant culture uses '.' as
                // its decimal point.
                text.AppendLine(Format(point.x) + "," + Format(point.y) + "," + Format(point.z));
            }
            File.WriteAllText(path, text.ToString());
        }

        private static string Format(double value)
        {
            // "R" writes as many digits as are needed for the text to parse back to the identical
            // double.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Parses the resource MD5 CSV into a dictionary keyed by the first column and writes it back in
 * the same column order.
 */
using System.Collections.Generic;
using System.Text;

/// <summary>
/// 资源MD5表，按key索引
/// </summary>
public class MD5Map : Dictionary<string, MD5Object>
{
    public MD5Map(string csv)
    {
        if (string.IsNullOrEmpty(csv))
        {
            return;
        }
        foreach (string line in csv.Split('\n'))
        {
            // Trimming also drops the \r of CRLF text. Lines with fewer than three fields, such as
            // the empty one after the final newline, are skipped, and a repeated key keeps its
            // last line.
            string[] cols = line.Trim().Split(',');
            if (cols.Length < 3)
            {
                continue;
            }
            MD5Object obj = new MD5Object();
            obj.key = cols[0];
            obj.md5 = cols[1];
            obj.list = cols[2];
            if (cols.Length > 3)
            {
                obj.path = cols[3];
            }
            this[obj.key] = obj;
        }
    }

    /// <summary>
    /// 保存到 folder + MD5File.csv，带路径
    /// </summary>
    public bool Save(string folder)
    {
        StringBuilder sb = new StringBuilder();
        foreach (MD5Object obj in Values)
        {
            sb.Append(obj.key).Append(',').Append(obj.md5).Append(',').Append(obj.list);
            // An empty path writes only three columns, so rows for packaged assets survive a round
            // trip unchanged.
            if (!string.IsNullOrEmpty(obj.path))
            {
                sb.Append(',').Append(obj.path);
            }
            sb.Append('\n');
        }
        return FileMgr.Inst.SaveFile(folder + PathMgr.MD5File, sb.ToString());
    }
}

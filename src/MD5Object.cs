/// <summary>
/// MD5File.csv 的一行：key,md5,list[,path]
/// </summary>
public class MD5Object
{
    public string key;
    public string md5;
    /// <summary>
    /// 资源组
    /// </summary>
    public string list;
    /// <summary>
    /// 下载到可写目录后的路径，空表示用包内的
    /// </summary>
    public string path = string.Empty;
}

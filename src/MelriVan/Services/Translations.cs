/*
 * Builds a log string from a key followed by space-separated name=value pairs; Tr("k", ("a", 1))
 * yields "k a=1".
 */
using System.Linq;

namespace MelriVan.Services;

/// <summary>日志文案：仓库里没有资源文件，返回键名并附上参数（name=value）。</summary>
public static class Translations
{
    public static string Tr(string key, params (string name, object value)[] args)
        => args.Length == 0 ? key : key + " " + string.Join(" ", args.Select(a => a.name + "=" + a.value));
}

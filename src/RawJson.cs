/*
 * Wraps text that is already JSON so it is emitted as-is rather than re-encoded as a string;
 * Store.LoadData returns data.json in it.
 */
namespace Chiri
{
    /// <summary>已经是 JSON 文本的数据，拼进去时原样放进去（文件磁盘格式）。</summary>
    public sealed class RawJson
    {
        public readonly string Text;
        public RawJson(string text) { Text = text; }
    }
}

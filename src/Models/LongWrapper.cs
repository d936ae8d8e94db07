namespace ixvaZo.LinkSync.Models;

/// <summary>
/// 可在异步方法之间共享的 long 计数（async 方法不能使用 ref 参数）
/// </summary>
public class LongWrapper
{
    public long Value { get; set; }

    public LongWrapper(long value)
    {
        Value = value;
    }
}

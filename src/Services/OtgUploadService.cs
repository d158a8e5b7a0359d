/*
 * Reports that uploading code blocks to the companion over OTG is unavailable. UploadBlocksAsync
 * ignores its blocks and always completes at once with a NotSupported result, an empty message and
 * no skipped blocks.
 */
using CylaRex.Engine;
namespace CylaRex.Services;

/// <summary>نتيجة رفع البرنامج للبادي.</summary>
public class OtgResult
{
    public OtgStatus Status { get; set; } = OtgStatus.NotSupported;
    public string  Message { get; set; } = "";
    /// <summary>قِطَع الكود اللي اتخطّت في الرفع.</summary>
    public List<string> Skipped { get; set; } = new();
}

/// <summary>
/// رفع البرنامج للبادي عن طريق OTG — مش مدعوم على المنصّة دي.
/// </summary>
public static class OtgUploadService
{
    public static System.Threading.Tasks.Task<OtgResult> UploadBlocksAsync(List<CodeBlock> blocks)
        => System.Threading.Tasks.Task.FromResult(new OtgResult { Status = OtgStatus.NotSupported });
}

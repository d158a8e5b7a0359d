/*
 * Ignores the given code blocks and always returns an already-completed result with NotSupported
 * status, an empty message and an empty skipped list.
 */
using CylaRex.Engine;

namespace CylaRex.Services
{
    public class OtgResult
    {
        public OtgStatus Status { get; set; } = OtgStatus.NotSupported;
        public string Message { get; set; } = "";
        public List<string> Skipped { get; set; } = new();
    }

    public static class OtgUploadService
    {
        public static Task<OtgResult> UploadBlocksAsync(List<CodeBlock> blocks)
            => Task.FromResult(new OtgResult { Status = OtgStatus.NotSupported });
    }
}

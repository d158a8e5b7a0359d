namespace CylaRex.Services;

/// <summary>نتيجة رفع الكود على اللوحة (أو تجهيز أدوات الرفع).</summary>
public class ArduinoUploadResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>آخر سطور مخرجات arduino-cli لما الرفع يفشل.</summary>
    public string? Details { get; set; }
    /// <summary>أدوات الرفع (arduino-cli) مش موجودة — لازم تتجهّز الأول.</summary>
    public bool NeedsCli { get; set; }
}

using CylaRex.Models;

namespace CylaRex.Engine;

/// <summary>
/// Kết quả biên dịch mã nguồn.
/// </summary>
public class SimulationResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Success leaves ErrorMessage null and Errors empty.
    /// </summary>
    public static SimulationResult Success() => new SimulationResult { IsSuccess = true };
    /// <summary>
    /// A null errors argument becomes an empty list, so Errors is never null after Fail.
    /// </summary>
    public static SimulationResult Fail(string msg, List<SimulationError>? errors = null) =>
        new SimulationResult { IsSuccess = false, ErrorMessage = msg, Errors = errors ?? new List<SimulationError>() };

    /// <summary>Danh sách các lỗi cụ thể.</summary>
    public List<SimulationError> Errors { get; set; } = new List<SimulationError>();
}

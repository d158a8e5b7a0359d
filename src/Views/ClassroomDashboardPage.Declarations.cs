/*
 * Fields for the dashboard's controls are declared non-nullable but start as null!, so each must
 * be assigned before first use or it throws a NullReferenceException.
 */
namespace CylaRex.Views;

// The controls InitializeComponent (ClassroomDashboardPage.Layout.cs) builds in code.
public partial class ClassroomDashboardPage
{
    private Label TitleLbl = null!;
    private VerticalStackLayout AssignList = null!;
    private Button SaveAssignedBtn = null!;
    /// <summary>
    /// RebuildCircuitChList hides this header whenever the circuit challenge list is empty.
    /// </summary>
    private Label CircuitChHeader = null!;
    private VerticalStackLayout CircuitChList = null!;
    private Label StatusLbl = null!;
    private VerticalStackLayout StudentsList = null!;
    /// <summary>
    /// For the daily summary, this Grid's visibility opens and closes it, DailyContent is rebuilt
    /// in place, and DailyCard is captured as the shared image.
    /// </summary>
    private Grid DailyOverlay = null!;
    private Editor LessonNoteEditor = null!;
    private Border DailyCard = null!;
    private VerticalStackLayout DailyContent = null!;
    private Grid WeeklyOverlay = null!;
    private Border WeeklyCard = null!;
    private VerticalStackLayout WeeklyContent = null!;
    private Grid ReportOverlay = null!;
    private Border ReportCard = null!;
    private VerticalStackLayout ReportContent = null!;
}

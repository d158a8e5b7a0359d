/*
 * Loads the team's shared blocks, caches them with a fetch time, builds an edit session for the
 * member's role and pushes the matching page; a helper trims a leading two-character prefix.
 */
using CylaRex.Models;
using CylaRex.Models.Robot;
using CylaRex.Services;
using Microsoft.Maui.Controls;

namespace CylaRex.Views;

public partial class TeamPage : ContentPage
{
    internal static string StripArticle(string w)
    {
        // Words of two characters or fewer stay unchanged; a five-character word with the prefix
        // yields its last three.
        if (!w.StartsWith("ال") || w.Length <= 2) { return w; }
        return w.Substring(2);
    }

    async Task OpenRoleWorkAsync(TeamService.TeamState team, string role)
    {
        _busy = true;
        ShowStatus("جارِ فتح شغل الفريق…");
        try
        {
            var blocks = await TeamBuildService.Instance.GetAllAsync(team.Code);
            _parts = blocks;
            _partsAt = DateTime.UtcNow;
            string me = _svc.MyUid;
            // An unassigned role leaves owner null, so editing is off and the owner shows as a
            // dash.
            bool editable = team.Roles.TryGetValue(role, out var owner) && owner == me;
            var session = new TeamBuildSession
            {
                Team    = team.Code,
                Role    = role,
                CanEdit = editable && !team.Locked,
                OwnerName = owner is null ? "—" : team.NameOf(owner),
            };
            // Any role besides builder and wiring opens the simulator, whose arena is null without
            // _cup or its maze.
            Page page = role switch
            {
                "builder" => RobotBuilderPage.ForTeam(session,
                    TeamBuildService.Read<RobotConfig>(
                        blocks.GetValueOrDefault("builder")),
                    TeamBuildService.Assemble(blocks).CircuitPins),
                "wiring"  => SimulationPage2.ForTeam(session,
                    TeamBuildService.Read<TeamBuildService.WiringPart>(
                        blocks.GetValueOrDefault("wiring"))?.Circuit),
                _         => RobotSimulationPage.ForTeam(session,
                    TeamBuildService.Assemble(blocks),
                    TeamBuildService.Read<TeamBuildService.CoderPart>(
                        blocks.GetValueOrDefault("coder")),
                    _cup?.Maze?.ToArena()),
            };
            ShowStatus("");
            await Navigation.PushAsync(page);
        }
        catch
        {
            // Failures in both the fetch and the navigation land here; finally always clears
            // _busy.
            ShowStatus("تعذّر فتح شغل الفريق. تأكّد من الإنترنت.");
        }
        finally { _busy = false; }
    }
}

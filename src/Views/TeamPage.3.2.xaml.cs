/*
 * Opens a team's shared work for one role: it loads the team's saved parts, builds a session that
 * allows editing only for the role's owner while the team is unlocked, and pushes the builder,
 * wiring or simulation page fed from those parts.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using CylaRex.Services;
using CylaRex.Models;
using CylaRex.Models.CaldeLix;
using CylaRex.Models.Robot;

namespace CylaRex.Views;

/// <summary>مدير الفريق — انضمام بالرمز، مهام، أعضاء، تعلٌّم، وتتويج، والانتقال بينها.</summary>
public partial class TeamPage : ContentPage
{
	/// <summary>
	/// Strips the two-character prefix only when the word is longer than it, so the bare prefix
	/// comes back unchanged.
	/// </summary>
	internal static string cen(string w) => (w.StartsWith("ال") && w.Length > 2) ? w[2..] : w;

	async Task OpenWork(TeamService.TeamState team, string role)
	{
		_busy = true;
		ShowStatus("جارِ فتح شغل الفريق…");
		try
		{
			// الأجزاء تُحمَّل مرّة لكل الأدوات (الإنشاء والأسلاك كل عنصر والكود الرئيسي).
			_parts = await TeamBuildService.Instance.GetAllAsync(team.Code);
			_partsAt = DateTime.UtcNow;
			var uid = _svc.MyUid;
			// An unassigned role leaves owner null, so the session cannot edit and shows the dash.
			var mine = team.Roles.TryGetValue(role, out var owner) && owner == uid;
			var session = new TeamBuildSession
			{
				Team = team.Code,
				Role = role,
				CanEdit = mine && !team.Locked,
				OwnerName = owner == null ? "—" : team.NameOf(owner),
			};
			// Any role other than builder or wiring opens the simulation, with no arena unless a
			// cup maze is loaded.
			Page page = role switch
			{
				"builder" => RobotBuilderPage.ForTeam(session,
					TeamBuildService.Read<RobotConfig>(_parts.GetValueOrDefault("builder")),
					TeamBuildService.Assemble(_parts).CircuitPins),
				"wiring" => SimulationPage2.ForTeam(session,
					TeamBuildService.Read<TeamBuildService.WiringPart>(_parts.GetValueOrDefault("wiring"))?.Circuit),
				_ => RobotSimulationPage.ForTeam(session,
					TeamBuildService.Assemble(_parts),
					TeamBuildService.Read<TeamBuildService.CoderPart>(_parts.GetValueOrDefault("coder")),
					_cup?.Maze?.ToArena()),
			};
			ShowStatus("");
			await Navigation.PushAsync(page);
		}
		catch
		{
			// Failures in loading or navigation both end here.
			ShowStatus("تعذّر فتح شغل الفريق. تأكّد من الإنترنت.");
		}
		finally { _busy = false; }
	}
}

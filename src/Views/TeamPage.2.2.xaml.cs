/*
 * Handles the team page's button and tap events: creating or joining a team, leaving it, assigning
 * roles, removing members, sharing the team code and going back. The create, join, leave, role and
 * remove handlers share the _busy flag, so only one of them runs at a time. Each sets the flag
 * before its first await and clears it in finally. Service calls return null on success or an
 * error string, which ShowStatus displays. On success the page reloads through RefreshAsync, or
 * after leaving is rendered with no team, and exceptions are logged instead of escaping the async
 * void handlers.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using CylaRex.Services;
namespace CylaRex.Views;

public partial class TeamPage : ContentPage
{
    private void ShowStatus(string text)
    {
        StatusLbl.Text = text;
        // An empty string both clears and hides the label, which is how the handlers dismiss a
        // previous message.
        StatusLbl.IsVisible = text.Length > 0;
    }

    private string MyName()
    {
        var n = (MyNameEntry.Text ?? "").Trim();
        // The trimmed name is saved on every call, even when empty, so each create or join attempt
        // overwrites the stored name.
        Preferences.Set("team_my_name", n);
        return n;
    }

    private async void OnCreateClicked(object s, EventArgs e)
    {
        if (_busy)
        {
            ShowStatus("لحظة… لسه بنفتح الفريق.");
            return;
        }

        _busy = true;
        ShowStatus("جارِ فتح الفريق…");
        CreateBtn.IsEnabled = false;
        try
        {
            var work = _svc.CreateAsync(TeamNameEntry.Text ?? "", MyName());
            // The service call races a 20-second delay. If the delay wins, the handler reports a
            // slow network and returns, but work is not cancelled and may still finish later
            // without the page being refreshed.
            if (await Task.WhenAny(work, Task.Delay(20000)) != work)
            {
                ShowStatus("الشبكة بطيئة — حاول تاني.");
                return;
            }
            // Only the error string decides success; the tuple's first item is discarded here.
            var (_, err) = await work;
            if (err != null)
            {
                ShowStatus(err);
                return;
            }
            ShowStatus("");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("حصل خطأ: " + ex.Message);
            System.Console.WriteLine("[Team] create " + ex);
        }
        finally
        {
            _busy = false;
            CreateBtn.IsEnabled = true;
        }
    }

    private async void OnJoinClicked(object s, EventArgs e)
    {
        if (_busy)
        {
            ShowStatus("لحظة…");
            return;
        }

        _busy = true;
        ShowStatus("جارِ الانضمام…");
        JoinBtn.IsEnabled = false;
        try
        {
            var work = _svc.JoinAsync(JoinCodeEntry.Text ?? "", MyName());
            // The same 20-second race as in create; a late-finishing join leaves the page
            // unrefreshed until the next RefreshAsync.
            if (await Task.WhenAny(work, Task.Delay(20000)) != work)
            {
                ShowStatus("الشبكة بطيئة — حاول تاني.");
                return;
            }
            var err = await work;
            if (err != null)
            {
                ShowStatus(err);
                return;
            }
            ShowStatus("");
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("حصل خطأ: " + ex.Message);
            System.Console.WriteLine("[Team] join " + ex);
        }
        finally
        {
            _busy = false;
            JoinBtn.IsEnabled = true;
        }
    }

    private async void OnLeaveTapped(object s, TappedEventArgs e)
    {
        // Without a loaded team there is nothing to leave, so the tap is ignored with no message.
        if (_busy || _team == null)
        {
            return;
        }

        _busy = true;
        try
        {
            bool captain = _team.IsCaptain(_svc.MyUid);
            // A captain with other members is told captaincy passes on, a lone captain that the
            // team is deleted, and anyone else that their place is freed.
            string why = captain && _team.Members.Count > 1 ? "هتخرج والكابتنية هتروح للعضو اللي بعدك." : captain ? "الفريق هيتحذف." : "مكانك في الفريق هيفضى.";
            // If the page is no longer live, the confirmation is skipped and nothing is left.
            if (!IsPageLive || !await DisplayAlertAsync("الخروج من الفريق؟", why, "اخرج", "إلغاء"))
            {
                return;
            }

            var err = await _svc.LeaveAsync();
            if (err != null)
            {
                ShowStatus(err);
                return;
            }
            ShowStatus("");
            Render(null);
        }
        catch (Exception ex)
        {
            ShowStatus("حصل خطأ: " + ex.Message);
            System.Console.WriteLine("[Team] leave " + ex);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OnRoleTapped(string role)
    {
        // The team is copied to a local so the awaits below keep working on the same team even if
        // _team changes meanwhile.
        var team = _team;
        if (_busy || team == null || !IsPageLive)
        {
            return;
        }

        _busy = true;
        try
        {
            string[] names;
            string? pick;
            // Member names come first and the extra final entry clears the role.
            names = [.. team.Members.Select(m => m.Name), "بدون"];
            pick = await DisplayActionSheetAsync("مين هيمسك «" + TeamService.RoleTitle(role) + "»؟", "إلغاء", null, names);
            if (pick == null || pick == "إلغاء")
            {
                return;
            }

            // Members are matched by display name, so if two share a name the first one's uid is
            // assigned.
            string? uid = pick == "بدون" ? null : team.Members.FirstOrDefault(m => m.Name == pick)?.Uid;
            string? err = await _svc.AssignRoleAsync(role, uid);
            if (err != null)
            {
                ShowStatus(err);
            }
            // Refreshing even after an error keeps the shown roles in step with the service.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("حصل خطأ: " + ex.Message);
            System.Console.WriteLine("[Team] role " + ex);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OnMemberTapped(TeamService.Member m)
    {
        var team = _team;
        if (_busy || team == null || !IsPageLive)
        {
            return;
        }

        _busy = true;
        try
        {
            if (!await DisplayAlertAsync("شيل " + m.Name + " من الفريق؟", "مكانه هيفضى ودوره هيتشال.", "شيله", "إلغاء"))
            {
                return;
            }

            // The captured team is passed along with the member, not the possibly newer _team.
            var err = await _svc.RemoveMemberAsync(team, m);
            if (err != null)
            {
                ShowStatus(err);
            }

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowStatus("حصل خطأ: " + ex.Message);
            System.Console.WriteLine("[Team] remove " + ex);
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnShareTapped(object s, TappedEventArgs e)
    {
        if (_team == null)
        {
            return;
        }

        try
        {
            // If sharing throws, only the code is copied to the clipboard instead, and a clipboard
            // failure is silently ignored.
            await Share.Default.RequestAsync(new ShareTextRequest { Title = "كود فريقي", Text = "انضم لفريق «" + _team.Name + "» في ArdSim: افتح «فريقي» واكتب الكود " + _team.Code });
        }
        catch
        {
            try
            {
                await Clipboard.Default.SetTextAsync(_team.Code);
                ShowStatus("الكود اتنسخ.");
            }
            catch
            {
            }
        }
    }

    private async void OnBackTapped(object s, TappedEventArgs e)
    {
        try
        {
            // A failure to pop, such as no page beneath, is swallowed so the tap never throws.
            await Navigation.PopAsync();
        }
        catch
        {
        }
    }
}

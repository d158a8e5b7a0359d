/*
 * Teacher-side dialog flows for a classroom dashboard: publishing a circuit challenge beyond the
 * current class, keeping a list of other teachers' share codes, moving the solution-decryption key
 * between devices, opening a student's saved solution, adjusting a student's points, and renaming,
 * warning, blocking or removing a student. Each flow is a chain of action sheets, prompts and
 * confirmations in which a cancel, a dismissal or a blank answer returns at once without changing
 * anything. Only after the last confirmation does it call one `_svc` method. A failure shows a
 * check-your-connection alert. Changes to student data end with `LoadAsync` so the dashboard
 * reloads. The flows share the current class in `_class`, the service in `_svc`, the loaded
 * circuit challenges in `_circuitChs`, and the one-time `_keyWarned` flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using CylaRex.Models;
using CylaRex.Services;

namespace CylaRex.Views;

public partial class ClassroomDashboardPage : ContentPage
{
    /// <summary>
    /// Lets the teacher choose where the challenge goes: the teacher's own other classes, one class
    /// of another teacher entered by class code, or another teacher's inbox by share code. The
    /// own-classes entry appears only when at least one other active class exists. The inbox route
    /// hands off to `ShareToTeacherInboxAsync` and returns. The other routes build a list of class
    /// codes and upload the same challenge to each.
    /// </summary>
    private async Task PublishToOtherClassesAsync(CircuitChallenge cc)
    {
        // فصول الحساب الأخرى — لو فيه، تظهر كاختيار.
        var others = _svc.GetActiveClasses().Where(c => c.Code != _class.Code).ToList();
        var opts = new List<string>();
        if (others.Count > 0) opts.Add("فصولي الأخرى");
        opts.Add("🔑 فصل تابع لمدرب آخر (بكود الفصل)");
        opts.Add("🔗 مدرب آخر (بكود مشاركته — هو يختار الفصل)");
        var mode = await DisplayActionSheetAsync($"📤 نشر «{cc.Title}»", "إلغاء", null, opts.ToArray());
        // A dismissed sheet gives null and the cancel button gives its own label; both end the
        // flow.
        if (mode == null || mode == "إلغاء") return;

        if (mode == "🔗 مدرب آخر (بكود مشاركته — هو يختار الفصل)") { await ShareToTeacherInboxAsync(cc); return; }

        // Nullable because the multi-class picker can return null when the teacher backs out.
        List<string>? picked = new();
        if (mode == "🔑 فصل تابع لمدرب آخر (بكود الفصل)")
        {
            // Returns an already validated and confirmed code, or null if anything was cancelled
            // or not found.
            var pickedCode = await PromptOtherTeacherClassCodeAsync(cc.Title);
            if (pickedCode == null) return;
            picked.Add(pickedCode);
        }
        else if (others.Count == 1)
        {
            // مدرّس لفصل واحد بس غيره: ما فيش قائمة اختيار — تأكيد مباشر وننسخ دغري.
            if (!await DisplayAlertAsync($"📤 نشر «{cc.Title}»", $"تنشر نفس التحدي بتفاصيله لفصل «{others[0].Name}» ({others[0].Code})؟", "نعم، انشر", "إلغاء")) return;
            picked.Add(others[0].Code);
        }
        else
        {
            // Two or more other classes open a separate picker page; an empty or null selection
            // ends the flow with nothing uploaded.
            picked = await MultiClassPickerPage.PickAsync(Navigation, cc.Title, others);
            if (picked == null || picked.Count == 0) return;
        }
        if (picked.Count == 0) return;

        var okCodes = new List<string>(); var failCodes = new List<string>();
        // Uploads run one after another, and a failed code does not stop the rest. With three
        // codes where the second fails, okCodes holds two and failCodes one.
        foreach (var code in picked)
        {
            if (await _svc.UploadCircuitChallengeAsync(code, cc)) okCodes.Add(code); else failCodes.Add(code);
        }
        // A partial success still reports success, adding a note that lists the failed classes.
        // Only when every upload failed does the generic connection alert appear.
        if (okCodes.Count > 0)
        {
            // One success names the class. For two or more, the count is shown followed by the
            // names joined with an Arabic comma.
            var names = okCodes.Count == 1 ? $"فصل «{Name(okCodes[0])}»" : $"{okCodes.Count} فصول: {string.Join("، ", okCodes.Select(Name))}";
            var failNote = failCodes.Count == 0 ? "" : $"\n\n⚠️ تعذّر النشر لـ: {string.Join("، ", failCodes.Select(Name))} — جرّب تاني.";
            await DisplayAlertAsync("تم النشر 📤", $"تحدي «{cc.Title}» نزل لـ {names}.{failNote}", "تمام");
        }
        else await DisplayAlertAsync("تعذّر النشر", "تحقق من الإنترنت وأعد المحاولة.", "حسناً");
        // Turns a code into a class name through `others`. A class entered by another teacher's
        // code is not in that list, so its raw code is shown instead.
        string Name(string c) => others.FirstOrDefault(x => x.Code == c)?.Name ?? c;
    }

    /// <summary>كود فصل من حساب تاني. يرجّع الكود لو الفصل موجود وموافق عليه، وإلا null.</summary>
    private async Task<string?> PromptOtherTeacherClassCodeAsync(string challengeTitle)
    {
        // The 6-character limit on the prompt matches the class-code length the message asks for.
        var input = await DisplayPromptAsync("🔑 كود فصل المدرب الآخر", "اطلب من المدرب كود فصله (6 حروف) واكتبه هنا:", "بحث", "إلغاء", "مثال: AB3C7Q", maxLength: 6, initialValue: "");
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Trimming and upper-casing make "ab3c7q " match the stored "AB3C7Q", both here and in the
        // same-class check below.
        var code = input.Trim().ToUpperInvariant();
        if (code == _class.Code)
        {
            await DisplayAlertAsync("ده نفس فصلك", "اكتب كود فصل تاني غير فصلك الحالي.", "حسناً");
            return null;
        }
        // Only the existence flag of the lookup is used; the second value is discarded.
        var (exists, _) = await _svc.LookupClassroomAsync(code);
        if (!exists)
        {
            await DisplayAlertAsync("مفيش فصل بهذا الكود", "تأكد من الكود مع المدرب وحاول تاني.", "حسناً");
            return null;
        }
        if (!await DisplayAlertAsync($"📤 نشر «{challengeTitle}»", $"تنشر نفس التحدي بتفاصيله لفصل بالكود «{code}» — تابع لمدرب آخر؟", "نعم، انشر", "إلغاء"))
            return null;
        return code;
    }

    /// <summary>
    /// Sends the challenge to another teacher's inbox instead of to a class, so the receiving
    /// teacher picks the class. The sheet lists saved contacts as "nickname  (code)", then an
    /// add-new entry, and a remove entry only when contacts exist.
    /// </summary>
    private async Task ShareToTeacherInboxAsync(CircuitChallenge cc)
    {
        var contacts = _svc.GetTeacherContacts();
        var options = contacts.Select(c => $"{c.Nickname}  ({c.Code})").ToList();
        options.Add("➕ مدرب جديد (كود جديد)");
        if (contacts.Count > 0) options.Add("🗑 حذف من القائمة");
        var pick = await DisplayActionSheetAsync($"📇 شارك «{cc.Title}» مع مين؟", "إلغاء", null, options.ToArray());
        if (pick == null || pick == "إلغاء") return;

        string? teacherCode;
        if (pick == "➕ مدرب جديد (كود جديد)") { teacherCode = await AddTeacherContactAsync(); if (teacherCode == null) return; }
        else if (pick == "🗑 حذف من القائمة") { await ManageTeacherContactsAsync(); return; }
        else teacherCode = contacts[options.IndexOf(pick)].Code;

        // The contact list is read again because `AddTeacherContactAsync` may have just saved this
        // code. Without a saved nickname, the code itself is shown.
        var nickname = _svc.GetTeacherContacts().FirstOrDefault(c => c.Code == teacherCode)?.Nickname ?? teacherCode;
        if (!await DisplayAlertAsync($"📤 نشر «{cc.Title}»", $"يتبعت لصندوق وارد «{nickname}» ({teacherCode})، وهو اللي هيختار ينزّله على أي فصل من فصوله؟", "نعم، ابعت", "إلغاء")) return;

        // The current class name is sent with the challenge, next to the target teacher's code.
        var ok = await _svc.ShareChallengeToTeacherInboxAsync(teacherCode, cc, _class.Name);
        await DisplayAlertAsync(ok ? "اتبعت 📤" : "تعذّر الإرسال", ok ? $"«{cc.Title}» وصل لصندوق وارد «{nickname}» — هيقدر يستلمه لأي فصل من فصوله." : "تحقق من الإنترنت وأعد المحاولة.", "تمام");
    }

    /// <summary>يضيف مدرب جديد لقائمة المعارف. ترجع كوده ولا null.</summary>
    private async Task<string?> AddTeacherContactAsync()
    {
        var input = await DisplayPromptAsync("🔗 كود مشاركة المدرب", "اكتب «كود المشاركة» بتاع المدرب (6 حروف — بيلاقيه أعلى صفحة «فصلي» عنده).", "بحث", "إلغاء", "مثال: AB3C7Q", maxLength: 6, initialValue: "");
        if (string.IsNullOrWhiteSpace(input)) return null;
        var teacherCode = input.Trim().ToUpperInvariant();
        if (teacherCode == _svc.MyTeacherCode) { await DisplayAlertAsync("ده كودك انت", "اكتب كود مدرب تاني غير كودك.", "حسناً"); return null; }
        if (!await _svc.TeacherCodeExistsAsync(teacherCode)) { await DisplayAlertAsync("مفيش مدرب بهذا الكود", "تأكد من الكود مع المدرب وحاول تاني.", "حسناً"); return null; }
        // The nickname prompt may be skipped. A blank answer falls back to "مدرب " plus the code,
        // which also fills the placeholder.
        var nick = await DisplayPromptAsync("اسم تحفظه بيه", "زي: أ. محمد، أو مدرب فرع المعادي:", "حفظ", "تخطّي", $"مدرب {teacherCode}", maxLength: 30, initialValue: "");
        nick = string.IsNullOrWhiteSpace(nick) ? $"مدرب {teacherCode}" : nick.Trim();
        // The contact is saved before the code is returned, so the caller's re-read of contacts
        // finds the nickname.
        _svc.SaveTeacherContact(teacherCode, nick);
        return teacherCode;
    }

    /// <summary>
    /// Removes one saved contact after confirmation. It returns quietly when the list is empty or
    /// the picked label cannot be found.
    /// </summary>
    private async Task ManageTeacherContactsAsync()
    {
        var contacts = _svc.GetTeacherContacts();
        if (contacts.Count == 0) return;
        var labels = contacts.Select(c => $"{c.Nickname}  ({c.Code})").ToArray();
        var pick = await DisplayActionSheetAsync("🗑 احذف مين من القائمة؟", "إلغاء", null, labels);
        if (pick == null || pick == "إلغاء") return;
        int idx = Array.IndexOf(labels, pick);
        if (idx < 0) return;
        if (!await DisplayAlertAsync("حذف من القائمة", $"تمسح «{contacts[idx].Nickname}» من قائمة معارفك؟ (كوده يفضل شغّال، بس هتحتاج تكتبه تاني لو حبيت تشاركه في المستقبل)", "نعم، احذف", "إلغاء")) return;
        _svc.RemoveTeacherContact(contacts[idx].Code);
    }
  
    // ———— مفتاح الحلول: الفصل المتجهّز من جهاز تاني لازم مفتاحه يتلصق هنا ————

    private async Task PublishSolutionKeyAsync()
    {
        var state = await _svc.EnsureSolutionKeyPublishedAsync(_class.Code);
        // The warning shows at most once per page instance, and only when the key published for
        // this class belongs to another device. The flag is set before any await, so overlapping
        // calls cannot both raise the dialog.
        if (state != ClassroomService.SolutionKeyState.OtherDevice || _keyWarned) return;
        _keyWarned = true;
        // The alert is marshalled onto the main thread because this method can be awaited from a
        // context that is not the UI thread.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (await DisplayAlertAsync("🔑 مفتاح الحلول على جهاز تاني",
                "الفصل ده اتجهّز من جهاز تاني، فحلول الطلاب متشفّرة بمفتاح الجهاز التاني ومش هتتفتح هنا.\n" +
                "من الجهاز التاني: افتح أي حل ← «🔑 نسخ مفتاح الحلول»، وبعدين الصقه هنا.",
                "لصق المفتاح", "بعدين"))
                await ImportSolutionKeyAsync();
        });
    }

    private async Task ImportSolutionKeyAsync()
    {
        var text = await DisplayPromptAsync("🔑 لصق مفتاح الحلول", "الصق النص اللي بيبدأ بـ ARDSIM-KEY من جهازك التاني.", "حفظ", "إلغاء", initialValue: "");
        if (string.IsNullOrWhiteSpace(text)) return;
        // The import result decides the path: text that `SolutionVault` rejects gets a retry hint
        // and is not checked against the class.
        if (!SolutionVault.ImportPrivateKeyText(text))
        {
            await DisplayAlertAsync("المفتاح مش صحيح", "انسخه تاني كامل وجرّب.", "حسناً");
            return;
        }
        // After a good import, the class's published key is checked again. `Mine` means the pasted
        // key is the one that encrypted this class's solutions. Any other state means the key was
        // stored but does not match.
        var state = await _svc.EnsureSolutionKeyPublishedAsync(_class.Code);
        await DisplayAlertAsync("تم ✅", state == ClassroomService.SolutionKeyState.Mine
            ? "المفتاح اتحفظ، وحلول الفصل ده هتتفتح على الجهاز ده."
            : "المفتاح اتحفظ، بس مش هو المفتاح المنشور على الفصل ده — اتأكد إنك نسخته من الجهاز اللي عمل الفصل.", "تمام");
    }

    // حل الطالب: يفتح في المحاكي — آخر حل سلّمه أو أحسن حل ناجح.
    private async Task OpenStudentSolutionAsync(ClassroomService.StudentReport student,
                                                string challengeId, string title, string slot)
    {
        // The slot is "last" or "best", as chosen in `ApplyAdjustmentAsync`. The fourth returned
        // value is not used.
        var (r, project, solvedAt, _) = await _svc.GetSolutionAsync(_class.Code, student.DeviceId, challengeId, slot);
        switch (r)
        {
            case ClassroomService.SolutionFetch.Ok:
                // An `Ok` result with no project breaks out of the switch and ends at the "no
                // saved solution" sheet below, as do results this switch does not name.
                if (project != null)
                {
                    // Converts the solve time to local time and formats it as a suffix such as "
                    // (2024/05/01 14:30)". Without a time, the suffix is empty.
                    var when = solvedAt?.ToLocalTime().ToString(" (yyyy/MM/dd HH:mm)") ?? "";
                    // The project is renamed to show whose solution it is and for which challenge
                    // before it opens in the simulator.
                    project.Name = $"حل {student.Name} — {title}";
                    await Navigation.PushAsync(new SimulationPage2(project, $"{student.Name} — {title}{when}"));
                    return;
                }
                break;
            case ClassroomService.SolutionFetch.Offline:
                await DisplayAlertAsync("تعذّر التحميل", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
                return;
            case ClassroomService.SolutionFetch.WrongKey:
            {
                var choice = await DisplayActionSheetAsync("الحل متشفّر بمفتاح جهاز تاني", "إلغاء", null,
                    "🔑 لصق مفتاح من جهاز تاني", "🔑 نسخ مفتاح الجهاز ده");
                if (choice == "🔑 لصق مفتاح من جهاز تاني")
                    await ImportSolutionKeyAsync();
                else if (choice == "🔑 نسخ مفتاح الجهاز ده")
                    await CopySolutionKeyAsync();
                return;
            }
        }
        // Besides saying no solution is stored, the sheet offers copying this device's key, since
        // a key mismatch is one reason another device may not be able to read solutions.
        if (await DisplayActionSheetAsync("مفيش حل محفوظ — الحلول بتتسجّل للمحاولات اللي بعد التحديث بس",
            "تمام", null, "🔑 نسخ مفتاح الحلول") == "🔑 نسخ مفتاح الحلول")
            await CopySolutionKeyAsync();
    }

    private async Task CopySolutionKeyAsync()
    {
        // The export is gated by a confirmation warning that this key opens every student's
        // solution.
        if (!await DisplayAlertAsync("🔑 نسخ مفتاح الحلول",
            "المفتاح ده بيفتح كل حلول طلابك. ابعته لنفسك بس — لو وصل لطالب يقدر يشوف حلول زمايله.",
            "نسخ", "إلغاء")) return;
        await Clipboard.Default.SetTextAsync(SolutionVault.ExportPrivateKeyText());
        await DisplayAlertAsync("تم النسخ ✅", "الصقه في الجهاز التاني من نفس القايمة.", "تمام");
    }

    private async Task ApplyAdjustmentAsync(ClassroomService.StudentReport student,
                                            string challengeId, string title,
                                            ClassroomService.ResultEntry r)
    {
        // The two view-solution entries appear only for challenges in the loaded circuit list. The
        // best-solution entry also needs `r.Solved`.
        var isCircuitChallenge = _circuitChs.Any(c => c.Id == challengeId);
        var opts = new List<string>();
        if (isCircuitChallenge) { opts.Add("👁 آخر حل سلّمه"); if (r.Solved) opts.Add("👁 أحسن حل ناجح"); }
        // Each of deduction and compensation has one entry that reads as apply or edit depending
        // on its current state, plus a remove entry only when it is already applied.
        opts.Add(r.IsDeducted ? "✏️ تعديل الخصم" : "🔻 تطبيق خصم");
        if (r.IsDeducted) opts.Add("✅ إزالة الخصم");
        opts.Add(r.IsCompensated ? "✏️ تعديل التعويض" : "➕ تطبيق تعويض");
        if (r.IsCompensated) opts.Add("✅ إزالة التعويض");

        var action = await DisplayActionSheetAsync($"{student.Name} — {title}", "إلغاء", null, opts.ToArray());
        if (string.IsNullOrWhiteSpace(action) || action == "إلغاء") return;
        bool openAttempt = action == "👁 آخر حل سلّمه" || action == "👁 أحسن حل ناجح";
        if (openAttempt) { await OpenStudentSolutionAsync(student, challengeId, title, action == "👁 أحسن حل ناجح" ? "best" : "last"); return; }
        if (action == "✅ إزالة الخصم")
        {
            // Removal is written as an amount of 0 with a null reason.
            if (await _svc.SetDeductionAsync(_class.Code, student.DeviceId, challengeId, 0, null))
            { await DisplayAlertAsync("تم ✅", "اتشال الخصم.", "تمام"); await LoadAsync(); }
            else await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
            return;
        }
        if (action == "✅ إزالة التعويض")
        {
            if (await _svc.SetCompensationAsync(_class.Code, student.DeviceId, challengeId, 0, null))
            { await DisplayAlertAsync("تم ✅", "اتشال التعويض.", "تمام"); await LoadAsync(); }
            else await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
            return;
        }
        // The deduction entries ("تطبيق خصم", "تعديل الخصم") contain "خصم" and the compensation
        // entries do not. The remove entries have already returned, so this substring test picks
        // the branch.
        bool isDeduction = action.Contains("خصم");
        var presets = isDeduction ? PresetDeductionReasons : PresetCompensationReasons;
        int prevAmount = isDeduction ? r.Deduction : r.Compensation;
        string? prevReason = isDeduction ? r.DeductionReason : r.CompensationReason;

        string? amountText;
        // The prompt is pre-filled with the current amount when one exists, or 5 otherwise. A
        // maximum length of 3 caps the input at 999. Any exception from the prompt ends the flow.
        try { amountText = await DisplayPromptAsync(isDeduction ? "🔻 كام نقطة تخصمها؟" : "➕ كام نقطة تعوّضها؟", "من درجة هذا التحدي:", "التالي", "إلغاء", maxLength: 3, keyboard: Keyboard.Numeric, initialValue: prevAmount > 0 ? prevAmount.ToString() : "5"); } catch { return; }
        if (string.IsNullOrWhiteSpace(amountText)) return;
        // Text that is not an integer, and zero or negative values, end the flow silently. For
        // example, "0" or "-3" returns without saving.
        if (!int.TryParse(amountText.Trim(), out var amount) || amount <= 0) return;

        // The preset reasons stay in their order, with the custom-reason entry added last.
        var reasonOptions = presets.Append("✏️ سبب مخصّص").ToArray();
        var reasonChoice = await DisplayActionSheetAsync(isDeduction ? "سبب الخصم" : "سبب التعويض", "إلغاء", null, reasonOptions);
        if (string.IsNullOrWhiteSpace(reasonChoice) || reasonChoice == "إلغاء") return;
        string reason = reasonChoice;
        if (reasonChoice == "✏️ سبب مخصّص")
        {
            // The custom reason is pre-filled with the previous reason, so editing keeps the old
            // text as a starting point.
            string? custom; try { custom = await DisplayPromptAsync(isDeduction ? "سبب الخصم" : "سبب التعويض", "اكتب السبب:", "حفظ", "إلغاء", maxLength: 100, initialValue: prevReason ?? ""); } catch { return; }
            if (string.IsNullOrWhiteSpace(custom)) return;
            reason = custom.Trim();
        }

        if (!await DisplayAlertAsync(isDeduction ? "تأكيد الخصم" : "تأكيد التعويض",
            $"هيتم {(isDeduction ? "خصم" : "إضافة")} {amount} نقطة {(isDeduction ? "من" : "لـ")} «{student.Name}» في «{title}».\nالسبب: {reason}\nمتأكد؟",
            isDeduction ? "نعم، اخصم" : "نعم، عوّض", "إلغاء"))
            return;

        // The same setter serves both apply and edit, so the new amount and reason replace
        // whatever was stored.
        bool ok = isDeduction
            ? await _svc.SetDeductionAsync(_class.Code, student.DeviceId, challengeId, amount, reason)
            : await _svc.SetCompensationAsync(_class.Code, student.DeviceId, challengeId, amount, reason);
        if (ok)
        {
            await DisplayAlertAsync(isDeduction ? "تم الخصم 🔻" : "تم التعويض ➕",
                $"{(isDeduction ? "اتخصم" : "اتضاف")} {amount} نقطة {(isDeduction ? "من" : "لـ")} «{student.Name}».",
                "تمام");
            await LoadAsync();
        }
        else await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
    }

    // ———— إدارة الطلاب: تغيير الاسم والحذف من الفصل ————

    private async Task OnManageStudentAsync(ClassroomService.StudentReport student)
    {
        // The third entry toggles: it offers unblocking when the student is already blocked and
        // blocking otherwise. Any other answer, including cancel, matches no branch and does
        // nothing.
        var action = await DisplayActionSheetAsync(
            $"إدارة: {student.Name}", "إلغاء", null,
            "✏️ تغيير الاسم", "⚠️ إرسال رسالة تحذير",
            student.IsBlocked ? "✅ إزالة الحظر (إرجاعه للترتيب)" : "⛔ حظر الطالب (استبعاد)",
            "🗑 حذف من الفصل");
        if (action == "⚠️ إرسال رسالة تحذير")
        {
            string? msg;
            // For a blocked student, the warning starts with a sentence giving the block reason so
            // the teacher can send it as is.
            try { msg = await DisplayPromptAsync($"⚠️ تحذير لـ {student.Name}", "اكتب رسالة التحذير اللي هتوصله:", "إرسال", "إلغاء", maxLength: 300, initialValue: student.IsBlocked ? "تم استبعادك بسبب: " + student.BlockReason : ""); } catch { return; }
            if (string.IsNullOrWhiteSpace(msg)) return;
            msg = msg.Trim();

            bool ok = await _svc.SendWarningAsync(_class.Code, student.DeviceId, msg);
            if (ok)
            {
                await DisplayAlertAsync("تم الإرسال ⚠️", $"هيوصل «{student.Name}» أول ما يفتح صفحة فصله.", "تمام");
                // The WhatsApp share is offered only after the in-app warning was stored, and it
                // reuses the same trimmed text.
                if (await DisplayAlertAsync("مشاركة على واتساب؟", "تحب تبعت التحذير لولي الأمر على واتساب كمان؟", "📤 واتساب", "لا، شكراً"))
                    await ShareWarningOnWhatsAppAsync(student.Name, msg);
            }
            else
                await DisplayAlertAsync("تعذّر الإرسال", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
        }
        else if (action == "⛔ حظر الطالب (استبعاد)")
        {
            // The block reason uses the same presets-plus-custom pattern as point adjustments, but
            // with its own preset list.
            var reasonOptions = PresetBlockReasons.Append("✏️ سبب مخصّص").ToArray();
            var reasonChoice = await DisplayActionSheetAsync($"سبب حظر {student.Name}", "إلغاء", null, reasonOptions);
            if (string.IsNullOrWhiteSpace(reasonChoice) || reasonChoice == "إلغاء") return;
            string reason = reasonChoice;
            if (reasonChoice == "✏️ سبب مخصّص")
            {
                string? custom; try { custom = await DisplayPromptAsync("سبب الحظر", "اكتب سبب الاستبعاد:", "حفظ", "إلغاء", maxLength: 100, initialValue: ""); } catch { return; }
                if (string.IsNullOrWhiteSpace(custom)) return;
                reason = custom.Trim();
            }
            if (!await DisplayAlertAsync("تأكيد الحظر",
                $"هيتم استبعاد «{student.Name}» من ترتيب الفصل ومن تنفيذ أي تحدي (فصل أو بطولة)،\nوهيوصله تحذير ⛔️⚠️ بالسبب أول ما يفتح تحدي. متأكد؟",
                "نعم، احظر", "إلغاء"))
                return;
            // A non-null reason blocks the student; the unblock branch below passes null to the
            // same method.
            if (await _svc.SetBlockedAsync(_class.Code, student.DeviceId, reason))
            {
                await DisplayAlertAsync("تم الحظر ⛔️", $"«{student.Name}» مستبعد دلوقتي.", "تمام");
                await LoadAsync();
            }
            else await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
        }
        else if (action == "✅ إزالة الحظر (إرجاعه للترتيب)")
        {
            if (await _svc.SetBlockedAsync(_class.Code, student.DeviceId, null))
            {
                await DisplayAlertAsync("تم ✅", $"اتشال الحظر عن «{student.Name}».", "تمام");
                await LoadAsync();
            }
            else await DisplayAlertAsync("تعذّر الحفظ", "تحقق من الإنترنت وأعد المحاولة", "حسناً");
        }
        else if (action == "✏️ تغيير الاسم")
        {
            string? newName;
            try { newName = await DisplayPromptAsync("تغيير اسم الطالب", "اكتب الاسم الجديد:", "حفظ", "إلغاء", maxLength: 30, initialValue: student.Name); } catch { return; }
            if (string.IsNullOrWhiteSpace(newName)) return;
            newName = newName.Trim();
            // Names shorter than 2 characters after trimming, or equal to the current name, are
            // dropped without a message or service call.
            if (newName.Length < 2 || newName == student.Name) return;
            if (await _svc.RenameStudentAsync(_class.Code, student.DeviceId, newName))
            {
                await DisplayAlertAsync("تم ✅", "اتغيّر اسم الطالب.", "تمام");
                await LoadAsync();
            }
            else await DisplayAlertAsync("تعذّر التغيير", "فشل الحفظ — تأكد من الإنترنت ومن قواعد Firebase للأعضاء.", "حسناً");
        }
        else if (action == "🗑 حذف من الفصل")
        {
            // Deletion needs its own confirmation because it removes the student and their results
            // from the class.
            if (!await DisplayAlertAsync("تأكيد الحذف", $"هيتشال «{student.Name}» ونتائجه من الفصل نهائياً. متأكد؟", "حذف", "إلغاء"))
                return;
            if (await _svc.RemoveStudentAsync(_class.Code, student.DeviceId))
            {
                await DisplayAlertAsync("تم 🗑", "اتشال الطالب من الفصل.", "تمام");
                await LoadAsync();
            }
            else await DisplayAlertAsync("تعذّر الحذف", "فشل الحذف — تأكد من الإنترنت ومن قواعد Firebase للأعضاء.", "حسناً");
        }
    }
}

/*
 * Builds the mission list on the adventure page, the story-book reader, the album of saved
 * stories, and the card picker for composing a story. OpenStoryBook fills the shared _book*
 * fields: hero, character, problem, pages, index, voice path and whether the book was opened from
 * the album. The page-turn, replay, record, close and share handlers all read those fields, so the
 * book has to be opened before they run. Each page is spoken through NarrationService unless a
 * recording is running, and a recording in the teacher's voice, once found, replaces narration on
 * replay. Overlay visibility is swapped to move between the mission list, album, story maker, book
 * and share card. Sharing captures StoryShareCard as a PNG in the cache directory and passes it to
 * the system share sheet.
 */
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using CylaRex.Helpers;

namespace CylaRex.Views;

public partial class BuddyAdventurePage
{
	/// <summary>
	/// المغامرات كقائمة كروت، مع تنبيه لو المستشعر ناقص، وكارت لتأليف حدوتة
	/// وكارت لألبوم الحكايا.
	/// </summary>
	private void BuildMissionList()
	{
		// The host is cleared first so that calling this again doesn't duplicate cards. After the
		// missions, the story-maker card and the album card are always appended.
		MissionHost.Clear();
		foreach (var m in Adventure.Missions)
		{
			// SenseCard returns a triple, and only its third element is used here. It is the part
			// looked up in RoboCatalog, whose Arabic name appears in the hint.
			var (_, _, need) = Adventure.SenseCard(m.Sense);
			bool has = HasSensorFor(m.Sense);
			// The star count also marks completion: any stars above zero turn the border green.
			// Otherwise the border shows sensor availability, blue when the sensor is present and
			// orange when it is missing.
			int stars = Adventure.StarsOf(m.Id);
			bool done = stars > 0;
			var info = RoboCatalog.Get(need);
			var card = new Border
			{
				BackgroundColor = Theme.BoardDeep,
				Stroke = Color.FromArgb(done ? "#3FB950" : has ? "#2A4A7A" : "#5A3A1A"),
				StrokeThickness = 1.5,
				StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
				Padding = new Thickness(14, 10)
			};
			var stack = new VerticalStackLayout { Spacing = 2 };
			stack.Children.Add(Fa.Row(m.Emoji,
				stars > 0 ? $"{m.Title} — {StarsWord(stars)}" : m.Title,
				Colors.White, 16, true, true));
			stack.Children.Add(new Label
			{
				Text = has ? "بطلك جاهز ليها!" : $"محتاج {info.NameAr} — ارجع ركّبه الأول",
				TextColor = Color.FromArgb(has ? "#3FB950" : "#FFB74D"),
				FontSize = 12,
				HorizontalTextAlignment = TextAlignment.Center
			});
			card.Content = stack;

			var cap = m;
			var tap = new TapGestureRecognizer();
			tap.Tapped += async (_, _) =>
			{
				// The sensor is checked again at tap time instead of reusing the value from build
				// time. The gate therefore reflects the robot as it is when the card is tapped.
				if (!HasSensorFor(cap.Sense))
				{
					var (_, _, n) = Adventure.SenseCard(cap.Sense);
					var inf = RoboCatalog.Get(n);
					bool toBuild = await DisplayAlertAsync(
						"بطلك محتاج " + inf.NameAr,
						"المغامرة دي عايزة " + inf.RealNameAr
							+ ".\nارجع لورشة البناء وركّبه على بطلك!",
						"أرجع أركّبه", "لاحقاً");
					// Confirming pops this page to go back to the build workshop. With either
					// answer the mission is not started.
					if (toBuild) await Navigation.PopAsync();
					return;
				}
				// Both story selections are reset to null before the mission starts, so no story
				// character or problem from earlier is carried into it.
				_storyChar = null;
				_storyProblem = null;
				StartMission(cap);
			};
			card.GestureRecognizers.Add(tap);
			MissionHost.Add(card);
		}

		// 📖 تأليف حدوتة أبطال ومشاكل الروبوت
		var storyDone = StoryMaker.AnyDone();
		var storyCard = new Border
		{
			BackgroundColor = Theme.BoardDeep,
			Stroke = Color.FromArgb(storyDone ? "#3FB950" : "#7A4AAA"),
			StrokeThickness = 1.5,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
			Padding = new Thickness(14, 10)
		};
		var storyStack = new VerticalStackLayout { Spacing = 2 };
		storyStack.Children.Add(new Label
		{
			Text = "ألّف حدوتتك بنفسك" + (storyDone ? " (تم)" : ""),
			TextColor = Theme.Silkscreen, FontSize = 16,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.Center
		});
		storyStack.Children.Add(new Label
		{
			Text = "أنت المؤلف والمهندس!",
			TextColor = Color.FromArgb("#C792EA"), FontSize = 12,
			HorizontalTextAlignment = TextAlignment.Center
		});
		storyCard.Content = storyStack;
		var storyTap = new TapGestureRecognizer();
		storyTap.Tapped += (_, _) =>
		{
			// The mission list is hidden and the story-maker overlay is shown in its place.
			MissionOverlay.IsVisible = false;
			StoryMakerOverlay.IsVisible = true;
		};
		storyCard.GestureRecognizers.Add(storyTap);
		MissionHost.Add(storyCard);

		// 📂 ألبوم الحكايا المحفوظة
		var album = new Border
		{
			BackgroundColor = Theme.BoardDeep,
			Stroke = Color.FromArgb("#2A2050"),
			StrokeThickness = 1.5,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
			Padding = new Thickness(14, 10)
		};
		album.Content = new Label
		{
			Text = "حواديتي المحفوظة",
			TextColor = Theme.Silkscreen, FontSize = 15,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.Center
		};
		var albumTap = new TapGestureRecognizer();
		albumTap.Tapped += (_, _) => OnOpenStoryAlbum();
		album.GestureRecognizers.Add(albumTap);
		MissionHost.Add(album);
	}

	// ─── ألبوم الحكايا ───
	private async void OnOpenStoryAlbum()
	{
		// The library load is awaited before GetAll is read, so the list is not bound before
		// loading has finished.
		await StoryLibrary.Instance.EnsureLoadedAsync();
		StoryAlbumList.ItemsSource = StoryLibrary.Instance.GetAll();
		MissionOverlay.IsVisible = false;
		StoryAlbumOverlay.IsVisible = true;
	}

	private void OnCloseStoryAlbum(object sender, EventArgs e)
	{
		// Any narration still speaking a story is silenced before the mission list comes back.
		NarrationService.Stop();
		StoryAlbumOverlay.IsVisible = false;
		MissionOverlay.IsVisible = true;
	}

	private void OnReadSavedStory(object sender, EventArgs e)
	{
		// Buttons in the album template carry their SavedStory as BindingContext. A tap from any
		// other sender is ignored.
		if (sender is Button { BindingContext: SavedStory s })
		{
			StoryAlbumOverlay.IsVisible = false;
			// Passing fromAlbum: true makes OnBookClose return to the album instead of the mission
			// list.
			OpenStoryBook(s.HeroName, s.CharKind, s.ProblemKind, fromAlbum: true);
		}
	}

	private async void OnDeleteSavedStory(object sender, EventArgs e)
	{
		if (sender is Button { BindingContext: SavedStory s })
		{
			NarrationService.Stop();
			// After the removal, ItemsSource is reassigned from GetAll so the deleted story
			// disappears from the list.
			await StoryLibrary.Instance.RemoveAsync(s.Id);
			StoryAlbumList.ItemsSource = StoryLibrary.Instance.GetAll();
		}
	}

	// ══════════════════════════════════════════════════════════════
	// 📖 كتاب الحدوتة — صفحة صفحة بكلمات بطلك ومبالغاته
	// ══════════════════════════════════════════════════════════════
	// كل صفحة بتتكلّم + زر «قلّب الصفحة» (مفيش عدّاد بيعدّي لوحده).
	// آخر صفحة فيها زر تشارك.

	// لو مفيش صوت عربي على الجهاز — تلميح مرّة واحدة يعرّف المعلم يفعّله.
	private async Task MaybeHintMissingArabicVoiceAsync()
	{
		// The flag is saved in Preferences only when the hint is actually about to show, so it
		// appears at most once. If an Arabic voice exists, the flag stays unset and the voice is
		// checked again on each call.
		const string flag = "buddy_tts_ar_hint_shown";
		if (Preferences.Get(flag, false)) return;
		if (await NarrationService.HasArabicVoiceAsync()) return;
		Preferences.Set(flag, true);
		await DisplayAlertAsync("عشان الحدوتة تتحكي بصوت",
			"جهازك مفيهوش صوت قراءة عربي.\n" +
			"فعّله من إعدادات الجهاز «تحويل النص إلى كلام» ونزّل اللغة العربية،\n" +
			"وساعتها الحواديت هتتقري لوحدها بصوت عالي!",
			"تمام");
	}

	private void OpenStoryBook(string hero, StoryChar ch, StoryProblem pr, bool fromAlbum)
	{
		_bookHero = hero;
		_bookChar = ch;
		_bookProblem = pr;
		_bookFromAlbum = fromAlbum;
		// Pages are generated from the three choices, and the index resets so the book opens on
		// the first page.
		_bookPages = StoryMaker.Pages(hero, ch, pr);
		_bookIndex = 0;
		// Item2 of CharCard is the character's display name.
		BookTitleLbl.Text = $"حدوتة {hero} و{StoryMaker.CharCard(ch).Item2}";
		BookRecordBtn.IsVisible = VoiceRecorderService.IsSupported;
		// The path is cleared synchronously so a previous story's recording can't play.
		// LoadBookVoiceAsync, which is not awaited, may fill it in later.
		_bookVoicePath = "";
		// الحدوتة ممكن تكون اتسجّلت قبل كده بصوت المعلم — زر «اسمع»
		// هيشغّل التسجيل ده.
		_ = LoadBookVoiceAsync(hero, ch, pr);
		StoryBookOverlay.IsVisible = true;
		RenderBookPage();
		_ = MaybeHintMissingArabicVoiceAsync();
	}

	private async Task LoadBookVoiceAsync(string hero, StoryChar ch, StoryProblem pr)
	{
		var saved = await StoryLibrary.Instance.FindAsync(hero, ch, pr);
		// The saved path is taken only if the file still exists and the book still shows the same
		// hero, character and problem. If another story was opened while the lookup ran, the late
		// result is dropped.
		if (saved != null && !string.IsNullOrEmpty(saved.VoicePath)
			&& File.Exists(saved.VoicePath)
			&& _bookHero == hero && _bookChar == ch && _bookProblem == pr)
		{
			_bookVoicePath = saved.VoicePath;
		}
	}

	private void RenderBookPage()
	{
		// With an empty page list nothing is rendered and the index is left untouched.
		if (_bookPages.Count == 0) return;
		// The clamp keeps the index valid. For example, with 5 pages an index of 7 becomes 4.
		_bookIndex = Math.Clamp(_bookIndex, 0, _bookPages.Count - 1);
		var p = _bookPages[_bookIndex];
		BookPageEmoji.Text = Fa.Of(p.Emoji);
		BookPageText.Text = p.Text;
		// The counter is 1-based, so index 0 of 5 pages shows "1 / 5".
		BookCounterLbl.Text = $"{_bookIndex + 1} / {_bookPages.Count}";
		bool last = _bookIndex == _bookPages.Count - 1;
		bool first = _bookIndex == 0;
		BookNextBtn.IsVisible = !last;      // آخر صفحة فيها زر التشارك
		BookFinishRow.IsVisible = last;
		// On the first page the Prev button is made invisible with opacity 0 and made untappable
		// with InputTransparent. It keeps its space in the layout while doing so.
		BookPrevBtn.Opacity = first ? 0 : 1;
		BookPrevBtn.InputTransparent = first;
		// الصفحة بتتكلّم أوتوماتيك — إلا لو التسجيل شغّال.
		if (!VoiceRecorderService.IsRecording)
			_ = NarrationService.SpeakAsync(p.Text);
	}

	private void OnBookNext(object sender, EventArgs e)
	{
		// This guard stops the index at the last page, where the Next button is hidden anyway.
		if (_bookIndex >= _bookPages.Count - 1) return;
		_bookIndex++;
		SoundService.PlayPop();
		RenderBookPage();
	}

	private void OnBookPrev(object sender, EventArgs e)
	{
		if (_bookIndex <= 0) return;
		_bookIndex--;
		SoundService.PlayPop();
		RenderBookPage();
	}

	private void OnBookReplay(object sender, EventArgs e)
	{
		if (VoiceRecorderService.IsRecording) return;
		// A saved recording plays as one whole file, not just the current page. Narration is
		// stopped first so the two voices don't overlap.
		if (!string.IsNullOrEmpty(_bookVoicePath))
		{
			// تسجيل المعلم نفسه — الحدوتة بصوته هو، لو مسجّلها من قبل
			NarrationService.Stop();
			_ = VoiceRecorderService.PlayAsync(_bookVoicePath);
		}
		else
			_ = NarrationService.SpeakAsync(_bookPages[_bookIndex].Text);
	}

	// سجّل صوتك بالحدوتة — لما تبدأ، الحكاية بتكف بنفسها عشان صوتك يطلع
	// لوحده بدل ما صوت الروبوت يلوش عليه في وسط الملف.
	private async void OnBookRecord(object sender, EventArgs e)
	{
		// One button toggles both ways: while recording it stops and saves, otherwise it starts a
		// new recording.
		if (VoiceRecorderService.IsRecording)
		{
			// إيقاف التسجيل
			string path = await VoiceRecorderService.StopAsync();
			BookRecordBtn.Text = "\uF130";
			BookRecordBtn.BackgroundColor = Theme.Silkscreen;
			// The book title is restored, replacing the "recording…" text set when recording
			// started.
			BookTitleLbl.Text = $"حدوتة {_bookHero} و{StoryMaker.CharCard(_bookChar).Item2}";
			if (path == null)
			{
				await DisplayAlertAsync("معلش", "التسجيلة كانت قصيرة أوي — جرّب تاني واحكي براحتك", "تمام");
				return;
			}
			_bookVoicePath = path;
			var rec = await StoryLibrary.Instance.FindAsync(_bookHero, _bookChar, _bookProblem);
			// The voice is attached to the library record only when the story is already saved.
			// Otherwise the path lives only in _bookVoicePath for this session.
			if (rec != null) await StoryLibrary.Instance.SetVoiceAsync(rec.Id, path);
			SoundService.PlayCelebration();
			if (await DisplayAlertAsync("اتسجلت حدوتتك بصوتك!",
				"من دلوقتي زرار هيسمّعك صوتك انت مش صوت الروبوت.", "اسمعها", "بعدين"))
				_ = VoiceRecorderService.PlayAsync(path);
			return;
		}
		if (!await VoiceRecorderService.EnsureMicPermissionAsync())
		{
			await DisplayAlertAsync("محتاجين الميكروفون",
				"عشان تحكي الحدوتة بصوتك، اسمح للتطبيق يستخدم الميكروفون من إعدادات الجهاز.", "تمام");
			return;
		}
		NarrationService.Stop();          // الحكاية تسكت — ميننفش عربيتها فوق صوتك
		VoiceRecorderService.StopPlayback(); // ولا تفضل شغالة لو مسمّعها
		// A saved story's recording is named after its Id, so recording it again reuses the same
		// file name. An unsaved story gets a fresh GUID name instead.
		var saved = await StoryLibrary.Instance.FindAsync(_bookHero, _bookChar, _bookProblem);
		string dir = Path.Combine(FileSystem.AppDataDirectory, "StoryVoices");
		string file = (saved?.Id ?? Guid.NewGuid().ToString()) + ".m4a";
		if (!await VoiceRecorderService.StartAsync(Path.Combine(dir, file)))
		{
			await DisplayAlertAsync("معلش", "الميكروفون مش متاح دلوقتي. جرّب تاني.", "تمام");
			return;
		}
		BookRecordBtn.Text = "\uF04D"; // إيقاف
		BookRecordBtn.BackgroundColor = Color.FromArgb("#E57373");
		BookTitleLbl.Text = "بنسجّل… احكي الحدوتة وقلّب الصفحات!";
		SoundService.PlayPop();
	}

	private async void OnBookClose(object sender, EventArgs e)
	{
		if (VoiceRecorderService.IsRecording)
		{
			// سكر الكتاب والتسجيل لسه شغال — احفظ اللي اتسجّل بدل ما نضيعه.
			string saved = await VoiceRecorderService.StopAsync();
			if (saved != null)
			{
				_bookVoicePath = saved;
				var rec = await StoryLibrary.Instance.FindAsync(_bookHero, _bookChar, _bookProblem);
				if (rec != null) await StoryLibrary.Instance.SetVoiceAsync(rec.Id, saved);
			}
		}
		VoiceRecorderService.StopPlayback();
		NarrationService.Stop();
		StoryBookOverlay.IsVisible = false;
		// Returning through OnOpenStoryAlbum reloads the album list and shows its overlay.
		if (_bookFromAlbum) OnOpenStoryAlbum();   // رجعنا للألبوم اللي فتحناه منه
		else MissionOverlay.IsVisible = true;
	}

	private void OnShareBookStory(object sender, EventArgs e)
	{
		// The share card gets the full composed text of the story, not the current page.
		PrepareStoryShare(_bookHero, _bookChar, StoryMaker.Compose(_bookHero, _bookChar, _bookProblem));
	}

	private void OnShareSavedStory(object sender, EventArgs e)
	{
		if (sender is Button { BindingContext: SavedStory s })
			PrepareStoryShare(s.HeroName, s.CharKind, s.Text);
	}

	/// <summary>
	/// بتجهّز كارت الحدوتة للمشاركة: العنوان والأيقونة والنص.
	/// </summary>
	private void PrepareStoryShare(string hero, StoryChar ch, string text)
	{
		NarrationService.Stop();   // سكّت الكلام
		var (emoji, name) = StoryMaker.CharCard(ch);
		StoryShareTitle.Text = $"حدوتة {hero} و{name}";
		StoryShareEmoji.Text = Fa.Of(emoji);
		StoryShareText.Text = text;
		StoryShareOverlay.IsVisible = true;
	}

	private async void OnStoryShareSend(object sender, EventArgs e)
	{
		try
		{
			// The share card is captured as an image, and a null capture ends the method silently.
			var shot = await StoryShareCard.CaptureAsync();
			if (shot == null) return;
			// The timestamp in the file name gives each share its own file in the cache directory.
			string path = Path.Combine(FileSystem.CacheDirectory,
				$"ArdSim_story_{DateTime.Now:yyyyMMdd_HHmmss}.png");
			await using (var stream = await shot.OpenReadAsync(ScreenshotFormat.Png, 100))
			await using (var fs = File.Create(path))
				await stream.CopyToAsync(fs);
			var share = Share.Default;
			await share.RequestAsync(new ShareFileRequest
			{
				Title = "اسمعوا حدوتتي!",
				File = new ShareFile(path)
			});
		}
		catch
		{
			// Any failure in capture, file write or the share request shows this single generic
			// alert.
			await DisplayAlertAsync("معلش", "تعذّرت المشاركة. جرّب تاني.", "تمام");
		}
	}

	private void OnStoryShareClose(object sender, EventArgs e)
	{
		StoryShareOverlay.IsVisible = false;
	}

	/// <summary>كروت الأبطال / المشاكل للشاشة المنبثقة.</summary>
	private void BuildStoryMaker()
	{
		// Tapping a character card records the choice and recolours every stored card: yellow for
		// the chosen one and dark for the rest. Only the last one tapped stays highlighted.
		foreach (var ch in StoryMaker.Chars)
		{
			var (emoji, name) = StoryMaker.CharCard(ch);
			var card = MakePickCard(emoji, name);
			var cap = ch;
			var tap = new TapGestureRecognizer();
			tap.Tapped += (_, _) =>
			{
				_pickedChar = cap;
				foreach (var kv in _charCards)
					kv.Value.Stroke = Color.FromArgb(kv.Key == cap ? "#FFD54F" : "#21304A");
				SoundService.PlayPop();
			};
			card.GestureRecognizers.Add(tap);
			// Cards are stored by character so each tap handler can reach and recolour all of
			// them.
			_charCards[ch] = card;
			CharHost.Add(card);
		}

		// Problem cards follow the same rule as character cards, with their own dictionary and
		// selection field.
		foreach (var pr in StoryMaker.Problems)
		{
			var (emoji, label, _) = StoryMaker.ProblemCard(pr);
			var card = MakePickCard(emoji, label);
			var cap = pr;
			var tap = new TapGestureRecognizer();
			tap.Tapped += (_, _) =>
			{
				_pickedProblem = cap;
				foreach (var kv in _problemCards)
					kv.Value.Stroke = Color.FromArgb(kv.Key == cap ? "#FFD54F" : "#21304A");
				SoundService.PlayPop();
			};
			card.GestureRecognizers.Add(tap);
			_problemCards[pr] = card;
			ProblemHost.Add(card);
		}
	}

	/// <summary>
	/// Builds the shared pick-card look. On a phone the card shrinks from 104 to 78 wide, with
	/// smaller padding, icon and text.
	/// </summary>
	private static Border MakePickCard(string emoji, string label)
	{
		var card = new Border
		{
			BackgroundColor = Theme.BoardDeep,
			Stroke = Theme.BoardRaised,
			StrokeThickness = 2,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
			// على الموبايل كروت الشخصيات والمشاكل أصغر بدون ما تزحم.
			Padding = IsPhone ? new Thickness(6, 7) : new Thickness(8, 10),
			Margin = IsPhone ? new Thickness(3) : new Thickness(4),
			WidthRequest = IsPhone ? 78 : 104
		};
		var stack = new VerticalStackLayout { Spacing = IsPhone ? 2 : 4 };
		// أيقونات ملونة، مش إيموجي.
		stack.Children.Add(Fa.Icon(emoji, IsPhone ? 24 : 30, Theme.Copper));
		stack.Children.Add(new Label
		{
			Text = label, TextColor = Colors.White,
			FontSize = IsPhone ? 10.5 : 12, FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.Center
		});
		card.Content = stack;
		return card;
	}

}

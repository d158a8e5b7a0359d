using CylaRex.Helpers;
using CylaRex.Models.Buddy;
using CylaRex.Models.Structures;
using CylaRex.Services;
using CylaRex.Canvas.Buddy;
using Microsoft.Maui.Controls.Shapes;

namespace CylaRex.Views;

/// <summary>
/// «مغامرة جهازي» — the body LEARNS a rule: its sensor notices trouble, and
/// the card picked on the ACT side teaches what it DOES about it. Then the
/// world runs with the body's own sensors/actuators:
///   • Obstacle  — crates on the road; the body walks until its eye sees a
///     crate, then jumps (hold to charge), stops, or sounds the alarm.
///   • Dark      — the light fades; with the light card the body turns its
///     own lamp on and walks on; otherwise it's stuck in the dark.
///   • Thief     — a thief comes; the body's alarm scares him off. Stop or
///     jump doesn't.
///   • Fire      — a fire ahead keeps growing; only the sprayer puts it out.
///     Jumping over doesn't put a fire out — the lesson.
/// </summary>
public partial class BuddyAdventurePage
{
    async void OnStoryMakerGo(object sender, EventArgs e)
    {
        if (_pickedChar is not StoryChar ch || _pickedProblem is not StoryProblem pr)
        {
            await DisplayAlertAsync("لسه ناقص حاجة", "اختار مين محتاج مساعدة، وإيه المشكلة — وبعدين يلا!", "تمام");
            return;
        }
        var sense = StoryMaker.ProblemCard(pr).Sense;   // the body needs THAT sensor
        // The sensor is checked before the story starts, because the run needs that sensor to
        // notice the problem.
        if (!HasSensorFor(sense))
        {
            var need = RoboCatalog.Get(Adventure.SenseCard(sense).Mount);
            // Back to the workshop to mount it.
            if (await DisplayAlertAsync(
                    $"بطلك محتاج {need.NameAr}",
                    $"الحدوتة دي عايزة {need.RealNameAr}.\n" +
                    "ارجع لورشة البناء وركّبه على بطلك!",
                    "أرجع أركّبه", "لاحقاً"))
                await Navigation.PopAsync();
            return;
        }
        var bdy = string.IsNullOrWhiteSpace(_buddy.Name) ? "بطلك" : _buddy.Name;
        var doer = StoryMaker.CharCard(ch).Name;
        // Setting these sends ResetStage down its story branch, which builds the scene from the
        // chosen problem instead of a mission id.
        _storyChar = ch; _storyProblem = pr;
        StoryMakerOverlay.IsVisible = false;
        // Built from choices → its own scene generator + success text.
        StartMission(new Adventure.Mission
        {
            Id = $"story_{ch}_{pr}",
            Emoji = "🎬",
            Title = $"حدوتة {bdy} و{doer}",
            Story = StoryMaker.Intro(bdy, ch, pr),
            Sense = sense,
            CorrectAct = StoryMaker.Correct(pr),
            ActChoices = StoryMaker.Choices(pr),
            SuccessText = StoryMaker.Compose(bdy, ch, pr),
        });
    }

    void OnStoryMakerClose(object sender, EventArgs e)
    {
        // Cancelled the story maker → back to the mission card screen it
        // was opened from (the book), not the canvas home.
        StoryMakerOverlay.IsVisible = false;
        MissionOverlay.IsVisible = true;
    }

    void OnOpenMissions(object sender, EventArgs e)
    {
        // The mission map (books icon): stop the run and show it.
        StopRun();
        MissionOverlay.IsVisible = true;
    }

    // -------- start / open ---------------------------------------------
    void StartMission(Adventure.Mission m)
    {
        _mission = m;
        _failCount = 0;
            MissionOverlay.IsVisible = false;   // never stacked over the story
        TitleLbl.Text = m.Title;

        // the story unfolds first, then the Lego page
        _storyIsResult = false;
        StoryEmoji.Text = Fa.Of(m.Emoji);
        StoryTitle.Text = m.Title;
        StoryText.Text = m.Story;
        StoryBtn.Text = "يلا بينا!";
        StoryOverlay.IsVisible = true;

        BuildRuleCards(m);
        ResetStage();
    }

    /// <summary>The story card was closed (OK / retry / map). Voice stops here
    /// — the ONE place a tap can kill it, so the text always finishes.</summary>
    void OnStoryDismiss(object sender, EventArgs e)
    {
        NarrationService.Stop();
        StoryOverlay.IsVisible = false;
        // a missed run came back from the result card — show the missions again
        if (_storyIsResult) MissionOverlay.IsVisible = true;
    }

    void BuildRuleCards(Adventure.Mission m)
    {
        var (senseEmoji, senseName, _) = Adventure.SenseCard(m.Sense);
        SenseCardLbl.Text    = senseName;
        RuleHint.Text = "اختار بطاقة: بطلك يعمل إيه؟ وبعدين دوس «تشغيل»!";

        ActHost.Clear();   // cards rebuild per mission
        _actCards.Clear();
        // This is cleared so a card picked for the previous mission can't carry over. OnGo refuses
        // to run until a new one is picked.
        _pickedAct = null;
        foreach (var act in m.ActChoices)
        {
            var (aEmoji, aName, _) = Adventure.ActCard(act);
            var card = new Border
            {
                BackgroundColor = Theme.BoardDeep,
                Stroke = Theme.BoardRaised,
                StrokeThickness = 2,
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Padding = IsPhone ? new Thickness(9, 5) : new Thickness(12, 6),
                Content = Fa.Row(aEmoji, aName, Colors.White,
                                 IsPhone ? 11.5 : 13),
            };
            var capturedAct = act;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => PickAct(capturedAct);
            card.GestureRecognizers.Add(tap);
            _actCards[act] = card;
            ActHost.Add(card);
        }
    }

    async void PickAct(ActKind act)
    {
        // The matching actuator must be on the robot — buttons that do
        // nothing are no help on a page that has to be simple.
        if (!HasActuatorFor(act))
        {
            var need = RoboCatalog.Get(Adventure.ActCard(act).NeedsMount!.Value);
            await DisplayAlertAsync($"محتاج {need.NameAr}",
                $"عشان بطلك يقدر «{Adventure.ActCard(act).Idea}» لازم يكون عنده {need.RealNameAr}.\n" +
                "ارجع لورشة البناء وركّبه!", "تمام");
            return;
        }
        _pickedAct = act;
        foreach (var kv in _actCards)
            kv.Value.Stroke = Color.FromArgb(
                kv.Key == act ? "#FFD54F" : "#21304A");
        SoundService.PlayPop();
    }

    // -------- the stage -------------------------------------------------
    void ResetStage()
    {
        // Clearing _won also makes a pending delayed ShowSuccess from the last run return without
        // showing anything.
        _running = false; _ended = false; _won = false;
        _dizzyT = 0; _jumpT = 0; _fearT = 0; _walkDir = 1;

        A.AdventureStage = true;            // live scene
        A.LiveX = 0; A.LiveJump = 0;
        A.LiveSquash = 1; A.LiveLean = 0; A.LiveDizzy = 0;
        _jumpHeight = 9f;
        _jumpHeld = 0; _wasPressing = false;
        A.Obstacles.Clear();
        // Every prop is cleared so a cat, home or thief from the previous mission can't linger
        // into this one.
        A.CatX = A.HomeX = A.ThiefX = A.GrandpaX = A.PlantX = A.ChickX = A.TeddyX = null;
        A.Darkness = 0;
        A.HeroLightOn = false;

        // clear the scene
        A.FireX = null; A.FireGrow = 0; A.Spraying = false;
        _goalX = null;
        A.LiveX = -20f;

        // Story maker: the companion the body helps is here too — but the
        // PROBLEM GEOMETRY follows the chosen problem, because the body only
        // acts when its own sensor sees trouble coming.
        if (_storyChar is StoryChar sCh && _storyProblem is StoryProblem sPr)
        {
            _goalName = StoryMaker.CharCard(sCh).Name;
            _goalFem = StoryMaker.Fem(sCh);
            switch (sPr)
            {
                // The path is BLOCKED by crates: the body walks until its eye
                // sees a crate, then sounds / stops / jumps as the story's
                // choices taught it.
                case StoryProblem.Blocked:
                    AddRandomCrates();
                    PlaceChar(sCh, 22f); _goalX = 22f; break;
                // The path is DARK: with a light sensor the body turns its
                // own lamp on.
                case StoryProblem.Dark:
                    PlaceChar(sCh, 22f); _goalX = 22f; break;
                // Something is ON FIRE and must be PUT OUT, not crossed:
                // sprayer over jump.
                case StoryProblem.Fire:
                    A.FireX = 8f; A.FireGrow = 0.30f;
                    PlaceChar(sCh, 22f); _goalX = 22f; break;
                // Someone comes for it: the body SENSES him and shouts him off.
                default:
                    // The thief comes from the left while the body guards what sits at 24. No
                    // _goalX is set, so only chasing the thief off wins.
                    A.LiveX = 16f; A.ThiefX = -26f;
                    PlaceChar(sCh, 24f); break;
            }
        }
        else
        switch (_mission?.Id)
        {
            // 2–4 RANDOM crates each run on the path; the cat sits past
            // the last one.
            case "cat":
                AddRandomCrates();
                A.CatX = 22f;
                _goalX = 22f;
                _goalName = "القطة"; _goalFem = true;
                break;
            // The home is dark — its door is only reached with the body's
            // own lamp on.
            case "dark":
                A.HomeX = 22f;
                _goalX = 22f;
                _goalName = "البيت"; _goalFem = false;
                break;
            case "thief":
                A.LiveX = 16f; A.ThiefX = -26f;
                _goalName = "الألعاب"; _goalFem = true;
                break;
            // Fire already alight ahead, home past it: jump won't help.
            case "fire":
                A.FireX = 8f; A.FireGrow = 0.30f;
                A.HomeX = 22f; _goalX = 22f;
                _goalName = "البيت"; _goalFem = false;
                break;
        }

        // Buzzers must start inactive. TickThief treats any active buzzer as the alarm already
        // sounding, so one left on from the last run would chase the thief off before any card
        // fired.
        foreach (var c in Body.Components) c.Active = false;   // learning starts OFF
        StageView.Live = true;
        SensorChip.IsVisible = false;
        StageView.Invalidate();
    }

    void AddRandomCrates()
    {
        var rnd = Random.Shared;
        int n = rnd.Next(2, 5);                       // 2–4 crates per run
        // The first crate lands between −6 and −2, and each next one 8–12 further on. None is
        // placed past 15, so the road just before the goal at 22 stays clear.
        float x = -6f + rnd.NextSingle() * 4f;        // first one not right on top
        for (int k = 0; k < n && x <= 15f; k++)       // everything visible from the start
        {
            // Sometimes a BIG crate (9), otherwise 3.5–5.5.
            float size = rnd.NextSingle() < 0.4f ? 9f
                                                 : 3.5f + rnd.NextSingle() * 2f;   // 3.5–5.5
            // The tuple is (centre x, width 4–5, size). The eye and the collision test here read
            // only x and width.
            A.Obstacles.Add((x, 4f + rnd.NextSingle(), size));
            x += 8f + rnd.NextSingle() * 4f;          // next one 8–12 ahead — walkable
        }
    }

    void StopRun()
    {
        _running = false;
        SensorChip.IsVisible = false;
    }

    void OnGo(object sender, EventArgs e)
    {
        if (_mission is null) return;
        if (_pickedAct == null)
        {
            ShowTip("اختار بطاقة الأول: بطلك يعمل إيه؟", 4);
            return;
        }
        // Every run re-rolls the crates and resets positions, so a retry never resumes a
        // half-finished run.
        ResetStage();
        _running = true;
        _runTicks = 0;
        SensorChip.IsVisible = true;
        SoundService.PlayBloop();
        if (_mission.Sense == SenseKind.Obstacle && _pickedAct == ActKind.Jump)
            ShowTip("دوس واستمر على الشاشة عشان ينطّ — كل ما تستمر أكتر، النطة تعلى!", 4);
    }

    void OnTick()
    {
        // TickWin sits above the guard because Success clears _running and sets _ended. Below the
        // guard, the dance and the fleeing thief would freeze.
        TickWin();   // victory dance runs even after _ended
        if (!_running || _ended || _mission is null) return;
        _runTicks++;

        switch (_mission.Sense)
        {
            case SenseKind.Obstacle: TickCat();   break;
            case SenseKind.Dark:     TickDark();  break;
            case SenseKind.Smoke:    TickFire();  break;
            default:                 TickThief(); break;
        }
    }

    // Puts the companion the body helps at the road's end (story maker).
    void PlaceChar(StoryChar c, float x)
    {
        switch (c)
        {
            case StoryChar.Cat:     A.CatX     = x; break;
            case StoryChar.Grandpa: A.GrandpaX = x; break;
            case StoryChar.Chick:   A.ChickX   = x; break;
            case StoryChar.Teddy:   A.TeddyX   = x; break;
            default:                A.PlantX   = x; break;
        }
    }

    // ---- obstacle runner -------------------------------------------------
    /// The body's front edge (world x of its nose).
    float HeroFront => A.LiveX + 5f;

    /// Distance to the nearest obstacle still AHEAD of the body's front —
    /// 99 when the road ahead is clear.
    float NextObstacleDistance()
    {
        float best = 99f;
        foreach (var (ox, ow, _) in A.Obstacles)
        {
            // This is the gap from the body's nose to the crate's near edge, where ow is the
            // crate's width. Example: a crate at 10 with width 4 and LiveX 0 gives 10 − 2 − 5 = 3.
            float gap = ox - ow / 2f - HeroFront;
            // A crate counts as ahead until the nose is 1 past its near edge, so the eye doesn't
            // read clear while the body is still at it.
            if (gap > -1f && gap < best) best = gap;
        }
        return best;
    }

    void TickCat()
    {
        // A collision sets _dizzyT to 1.3. At 0.05 per tick the body reels for 26 ticks without
        // walking, then the run fails.
        if (_dizzyT > 0)
        {
            _dizzyT -= 0.05f;
            A.LiveDizzy = Math.Clamp(_dizzyT, 0f, 1f);
            if (_dizzyT <= 0)
                Fail($"بطلك خبط في الصندوق و{_goalName} لسه " +
                     $"{(_goalFem ? "مستنية" : "مستني")}!\nجرّب بطاقة تانية — إيه اللي المفروض يعمله لما يشوف العقبة؟");
            return;
        }

        // the very thing a robot sees: a real forward gap sensor on ITS body
        float dist = NextObstacleDistance();
        // 99 is the clear-road value, so any reading from 90 up shows an empty road.
        SensorLbl.Text = dist < 90f
            ? $"العين شايفة عقبة على بُعد {(int)dist}"
            : "الطريق فاضي";

        // Jump charge follows the finger: holding raises it, releasing lets
        // it sink.
        if (_pickedAct == ActKind.Jump)
        {
            var pressing = A.Finger.HasValue;
            if (pressing && !_wasPressing) SoundService.PlayPop();
            _wasPressing = pressing;
            // Holding adds JumpCharge per tick up to JumpMax, and letting go drains JumpFall per
            // tick down to 0. The press has to be timed for when a crate is near.
            _jumpHeld = pressing ? Math.Min(JumpMax, _jumpHeld + JumpCharge)
                                 : Math.Max(0f,    _jumpHeld - JumpFall);
            A.LiveJump = _jumpHeld;
        }
        if (dist < SenseRange)
        {
            // The chosen act fires once the eye sees the crate:
            switch (_pickedAct)
            {
                case ActKind.Stop:
                    // stopping never gets past the crate
                    SensorLbl.Text = "وقف… وهيفضل واقف للأبد";
                    Fail($"بطلك وقف قدام أول صندوق ومكملش!\n" +
                         $"{_goalName} لسه {(_goalFem ? "مستنية" : "مستني")}… جرّب بطاقة تانية.");
                    return;
                case ActKind.Alarm:
                    // beep once the crate is close
                    if (dist < 6f)
                        foreach (var c in Body.Components)
                            if (c.Type == MountType.Buzzer) c.Active = true;
                    break;
            }
        }

        // walk on — too low a jump hits a crate (dizzy); past the last one
        // the goal is reached.
        A.LiveX += WalkSpeed;
        A.WheelSpin += 0.5f;
        A.LiveLean = 0.05f;
        // Only the Jump card changes LiveJump. With Alarm it stays 0 and the body walks into the
        // first crate; only a charge of 2 or more clears one.
        if (A.LiveJump < 2f)
            foreach (var (ox, ow, _) in A.Obstacles)
            {
                float front = A.LiveX + 4f;
                if (MathF.Abs(front - ox) < ow / 2f + JumpFall)
                {
                    SoundService.PlayCollision();
                    _dizzyT = 1.3f;
                    return;
                }
            }
        // With the goal at 22 this passes once LiveX reaches 15, when the nose is within 3 of it.
        if (_goalX is float goalX && A.LiveX + 4f >= goalX - 3f) Success();
    }

    // ---- dark room -------------------------------------------------------
    void TickDark()
    {
        A.Darkness = Math.Min(JumpCharge, A.Darkness + 0.014f);
        int pct = (int)((1f - A.Darkness) * 100);
        SensorLbl.Text = $"حسّاس الضوء: الإضاءة {pct}%";
        // Above 0.55 darkness (under 45% on the chip) the scene counts as dark.
        bool dark = A.Darkness > 0.55f;

        if (dark)
        {
            if (_pickedAct == ActKind.Light)
            {
                if (!A.HeroLightOn)
                {
                    A.HeroLightOn = true;
                    foreach (var c in Body.Components)
                        if (Adventure.LightTypes.Contains(c.Type)) c.Active = true;
                    SoundService.PlayBloop();
                    ShowTip("الحسّاس حسّ بالضلمة واللمبة نوّرت لوحدها!", 4);
                }
            }
            else
            {
                _fearT += 0.05f;
                A.LiveLean = 0.06f * MathF.Sin(_fearT * 18f);
                if (_fearT > 1.2f)
                    Fail(_pickedAct switch
                    {
                        ActKind.Jump => "نطّ في الضلمة وما شافش حاجة!\nالضلمة محتاجة نور مش نط.",
                        ActKind.Alarm => "الإنذار اشتغل… بس لسه ضلمة وبطلك خاف ووقف!\nالضلمة محتاجة نور مش صوت.",
                        _ => "بطلك وقف في الضلمة ومش شايف قدّامه!\nالضلمة محتاجة نور.",
                    });
                // Returning before the walk keeps the body in place. _fearT grows 0.05 per tick,
                // so the run fails after about 25 ticks.
                return;       // can't move blind — standing still
            }
        }

        if (!dark || A.HeroLightOn)
        {
            A.LiveX += WalkSpeed;
            A.WheelSpin += 0.5f;
            A.LiveLean = 0.05f;
        }
        // Requiring HeroLightOn means the goal is never reached without the lamp, even though the
        // body walks while it is still light.
        if (_goalX is float goalX2 && A.LiveX + 4f >= goalX2 - 3f
            && A.HeroLightOn)            // reached only with the lamp on
            Success();
    }

    // ---- thief -----------------------------------------------------------
    void TickThief()
    {
        // With no thief placed there is nothing to sense, so the tick does nothing.
        if (A.ThiefX is not float tx) return;

        // Example: the thief starts at −26 and the body at 16, so the gap is 16 − 2 + 26 = 40. The
        // thief closes 0.22 per tick, and the toys are taken once the gap is under 4.
        float dist = A.LiveX - 2f - tx;        // between the two
        SensorLbl.Text = $"الحسّاس: حد على بُعد {(int)MathF.Max(0, dist)}";

        bool alarming = Body.Components
            .Any(c => c.Type == MountType.Buzzer && c.Active);
        if (!alarming)
        {
            A.ThiefX = tx + 0.22f;             // the thief keeps coming
            if (dist < SenseRange)
            {
                // the chosen act fires once the sensor sees the thief
                switch (_pickedAct)
                {
                    case ActKind.Alarm:
                        foreach (var c in Body.Components)
                            if (c.Type == MountType.Buzzer) c.Active = true;
                        SoundService.PlayDangerAlarm();
                        ShowTip("الحسّاس حسّ بالحرامي والإنذار انطلق!", 4);
                        break;
                    // The hop re-triggers each time the last one ends while the thief is in range.
                    // It never turns on a buzzer, so the thief keeps coming.
                    case ActKind.Jump:  if (_jumpT <= 0) { _jumpT = JumpTime; _jumpHeight = 9f; } break;
                }
            }
            if (dist < 4f)
            {
                Fail(_pickedAct == ActKind.Stop
                    ? $"بطلك فضل واقف ساكت والحرامي خد {_goalName}!\nكان لازم صوت عالي يخوّفه."
                    : $"النط ما خوّفش الحرامي وخد {_goalName}!\nجرّب البطاقة اللي بتعمل دوشة.");
                return;
            }
        }
        else
        {
            // Once any buzzer is active the thief retreats 0.9 per tick, and the run is won past
            // −32.
            A.ThiefX = tx - 0.9f;              // fled over the left wall
            if (A.ThiefX < -32f) Success();
        }

        if (_jumpT > 0)                        // the pointless jump
        {
            _jumpT -= 0.05f;
            // p runs from 0 at take-off to 1 at landing as _jumpT counts down from JumpTime.
            float p = 1f - _jumpT / JumpTime;
            // This is a parabola over the hop. With _jumpHeight 9, p = 0.5 gives 9 × 4 × 0.5 × 0.5
            // = 9, the peak, and p = 0 or 1 gives 0.
            A.LiveJump = _jumpHeight * 4f * p * (1f - p);
            // _jumpT can step just below zero, which puts p above 1 and makes the arc negative.
            // Snapping to 0 keeps the body on the ground.
            if (_jumpT <= 0) A.LiveJump = 0;
        }
    }

    // ---- fire ------------------------------------------------------------
    void TickFire()
    {
        if (A.FireX is not float fx) return;
        bool burning = A.FireGrow > 0.02f;
        float dist = fx - HeroFront;           // world distance, same as cat
        int pct = burning ? (int)(Math.Clamp(A.FireGrow, 0f, 1f) * 100) : 0;
        SensorLbl.Text = burning ? $"حسّاس الدخان: {pct}%" : "الهوا نضيف — النار اتطفت!";

        if (burning)
        {
            // Left alone the fire grows slowly; the sprayer runs it down
            // much faster.
            A.FireGrow = A.Spraying ? Math.Max(0f, A.FireGrow - 0.012f)
                                    : Math.Min(1f, A.FireGrow + 0.002f);
            if (A.FireGrow >= 1f)
            {
                A.Spraying = false;            // it won — sprayer off
                Fail($"النار كبرت خالص وقربت من {_goalName}!\n" +
                     "كان لازم يطفيها بالمية وهي لسه صغيرة 💧.");
                return;
            }
            // Snapping to 0 puts the fire out for good, since growth only runs while FireGrow is
            // above 0.02.
            if (A.FireGrow <= 0.02f)
            {
                A.FireGrow = 0;
                A.Spraying = false;
                SoundService.PlayBloop();
                ShowTip("النار اتطفت! يلا نكمّل الطريق", 4);
            }
            // the taught act, once the smoke sensor notices the fire
            switch (_pickedAct)
            {
                // Spraying starts only with the fire 0–8 ahead, allowing 1 past it. While
                // A.Spraying is set the walk below is skipped, so the body stands still and
                // sprays.
                case ActKind.Spray when !A.Spraying && dist > -1f && dist < 8f:
                    A.Spraying = true;
                    SoundService.PlayBloop();
                    ShowTip("حسّاس الدخان شمّ النار — وقف يرشّ المية!", 4);
                    break;
                case ActKind.Alarm when dist < SenseRange:
                    foreach (var c in Body.Components)
                        if (c.Type == MountType.Buzzer && !c.Active)
                        {
                            c.Active = true;
                            SoundService.PlayDangerAlarm();
                        }
                    break;
                case ActKind.Jump:
                    // The hop starts only with the fire 0–3 ahead, so its peak falls over the
                    // flames.
                    if (dist > -1f && dist < 3f && _jumpT <= 0)
                    { _jumpT = JumpTime; _jumpHeight = 9f; }
                    break;
            }
        }

        // walk — unless high up in a hop, a burning fire scorches the body
        if (!A.Spraying)
        {
            A.LiveX += WalkSpeed;
            A.WheelSpin += 0.5f;
            A.LiveLean = 0.05f;
            // Coming within 2.5 of the fire with a hop lower than 2.5 scorches the body. A jump's
            // peak of 9 clears it.
            if (burning && A.LiveJump < 2.5f && MathF.Abs((A.LiveX + 4f) - fx) < 2.5f)
            {
                Fail(_pickedAct == ActKind.Alarm
                    ? "الإنذار عيّط بس النار مش بتخاف من الدوشة… وبطلك اتلسع!\nالنار عايزة مية 💧."
                    : "آي! بطلك مشي في النار واتلسع!\nكان لازم يقف بعيد ويطفيها الأول 💧.");
                return;
            }
        }
        if (_jumpT > 0) { _jumpT -= 0.05f; float p = 1f - _jumpT / JumpTime; A.LiveJump = _jumpHeight * 4f * p * (1f - p); if (_jumpT <= 0) A.LiveJump = 0; }
        if (_goalX is float goalX && A.LiveX + 4f >= goalX - 3f)
        {
            // Jumping over leaves the fire alight, so reaching the goal still fails until FireGrow
            // is down to 0.02.
            if (A.FireGrow > 0.02f)
            {
                Fail($"وصل… بس ساب النار ولعانة ورا وبتكبر!\nالنط ما بيطفيش نار — النار عايزة مية 💧.");
                return;
            }
            Success();
        }
    }

    void Success()
    {
        if (_ended || _mission is null) return;
        // With _ended set, a second Success in the same run returns at once, so the celebration
        // and the delayed result fire only once.
        _ended = true; _running = false; _won = true; _winT = 0;
        SoundService.PlayCelebration();
        var done = _mission;
        // The closure checks against the mission captured here, so a later mission fails the
        // check. A retry of the same mission passes it, but ResetStage clears _won, which stops it
        // then.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(2.4), () =>
        {
            // If the scene moved on meanwhile (retry / mission map), this
            // delayed call is stale — never let it touch the next run.
            if (!ReferenceEquals(_mission, done) || !_won) return;
            ShowSuccess();
        });
    }

    /// The victory dance: a celebrating hop that fades out over 2.4 s,
    /// counted in _winT (not _runTicks); a fleeing thief keeps running.
    void TickWin()
    {
        if (!_won) return;
        _winT += 0.05f;
        // The hop height follows |sin(5·_winT)| × 4 and fades linearly to 0 at _winT 2.4. At _winT
        // 1.2 the fade factor is 0.5.
        A.LiveJump  = 4.0f * MathF.Abs(MathF.Sin(_winT * 5f)) * MathF.Max(0f, 1f - _winT / 2.4f);
        A.LiveLean = 0f;
        // This keeps him moving to −40 so he leaves the scene during the dance.
        if (A.ThiefX is float thiefWin && thiefWin > -40f)
            A.ThiefX = thiefWin - 0.9f;          // the thief runs off past the wall
    }
}

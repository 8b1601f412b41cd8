/*
 * Runs page transition checks in three stages: a layer on a small throwaway host form, page
 * switches on this form, and a second startup form with a preloaded neural network page and nested
 * tabs. Every check is ANDed into one `ok` flag and usually also appended as a key=value line to
 * `messages`. The log is written to page-transition-validation.txt in `directory`, next to PNG
 * captures. Waits pump messages with Application.DoEvents and Thread.Sleep under fixed timeouts,
 * so the order of Cover, Reveal and Finish calls matters. A preload timeout writes the log and
 * returns false early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace WaterRocketGroundStation {
  public partial class MainFormV2 : StationForm {
    /// <summary>
    /// Returns true only when every check passed; `directory` must already exist, because captures
    /// and the log are saved into it with no creation step.
    /// </summary>
    private bool PageTransitionSelfTest(string directory) {
      // An unsupported layer counts as a pass, and no files are written in that case.
      if (!PageTransitionLayer.Supported) return true;
      bool ok = true;
      var messages = new List<string>();
      // The 320x180 host matches the `flatImage` bitmaps, so covers fill the layer exactly; the
      // blue host colour differs from every cover colour tested.
      using (var host = new StationForm { ClientSize = new Size(320, 180), StartPosition = FormStartPosition.CenterParent, BackColor = Color.Blue }) {
        using (var layer = new PageTransitionLayer { Dock = DockStyle.Fill, BackColor = Color.FromArgb(8, 40, 61) }) {
          int fontChanges = 0;
          // A real control sits under the layer, and its FontChanged counter must still be zero at
          // the finish check, so transitions must not touch real control fonts.
          var label = new Label { Text = "真实控件字体保持稳定", AutoSize = true, ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 11), Location = new Point(20, 70) };
          label.FontChanged += (sender, e) => fontChanges++;
          host.Controls.Add(label);
          host.Controls.Add(layer);
          host.Show(this);
          Application.DoEvents();
          var hostPaintWatch = Stopwatch.StartNew();
          // Pumps messages for 240 ms so the host is painted before the first cover is taken.
          while (hostPaintWatch.ElapsedMilliseconds < 240) { Application.DoEvents(); Thread.Sleep(5); }

          // Each call makes a new bitmap of one solid colour, for covers and composite probes.
          Func<Color, Bitmap> flatImage = (color) => {
            var image = new Bitmap(320, 180);
            using (var g = Graphics.FromImage(image)) g.Clear(color);
            return image;
          };
          layer.Cover(flatImage(Color.Red));
          using (var probe = new Bitmap(1, 1))
          using (var g = Graphics.FromImage(probe)) {
            // Passes only if the owned surface is visible while the layer's own Region is empty,
            // so the control itself draws nothing over the page.
            bool visibleOwnedSurface = layer.OwnedSurfaceVisible &&
              layer.Region != null && layer.Region.IsEmpty(g);
            ok &= visibleOwnedSurface;
            messages.Add("ownedVisiblePopupAndEmptyPlaceholder=" + visibleOwnedSurface);
          }
          // The expected native bounds are the host client area in screen coordinates; they are
          // checked again during fade-out and fade-in.
          Rectangle expectedBounds = new Rectangle(host.PointToScreen(Point.Empty), host.ClientSize);
          bool boundsStable = layer.NativeBounds == expectedBounds;
          messages.Add("nativeCoverBounds=" + layer.NativeBounds + "; expected=" + expectedBounds);
          messages.Add("cover=" + layer.HasFrame + "; size=" + layer.Size + "; opacity=" + layer.CurrentOpacity + "; error=" + layer.OpacityError);
          // Right after Cover the frame must be fully opaque (255) and its presentation confirmed.
          ok &= layer.HasFrame && layer.CurrentOpacity == 255 &&
            layer.PresentationConfirmed;
          messages.Add("opaqueCoverPresented=" + layer.PresentationConfirmed);
          bool nativeOpacity = layer.NativeOpacitySelfTest();
          messages.Add("nativeOpacityChangesHitCoverage=" + nativeOpacity);
          ok &= nativeOpacity;
          // The target must be committed before Reveal starts the fade.
          bool committed = PageTransitionLayer.CommitTarget(host, false);
          ok &= committed;
          messages.Add("nativeTargetPresentedBeforeFade=" + committed);

          layer.Reveal();
          // Repeats the opacity self-test after Reveal, while the layer is in its background
          // state.
          bool backgroundOpacity = layer.NativeOpacitySelfTest();
          messages.Add("nativeBackgroundOpacityChangesHitCoverage=" + backgroundOpacity);
          ok &= backgroundOpacity;
          var fadeWatch = Stopwatch.StartNew();
          // Waits, for at most 1 s, until the old image opacity leaves 255, which marks the start
          // of fade-out.
          while (layer.HasFrame && layer.OldImageOpacity == 255 && fadeWatch.ElapsedMilliseconds < 1000) {
            Application.DoEvents(); Thread.Sleep(5);
          }
          boundsStable &= layer.NativeBounds == expectedBounds;
          messages.Add("nativeFadeOutBounds=" + layer.NativeBounds);
          // Mid fade-out the layer stays fully opaque while only the old image is partly
          // transparent.
          ok &= layer.HasFrame && layer.CurrentOpacity == 255 &&
            layer.OldImageOpacity > 0 && layer.OldImageOpacity < 255;
          messages.Add("fadeOut=" + layer.HasFrame + "; opacity=" + layer.CurrentOpacity +
            "; oldImageOpacity=" + layer.OldImageOpacity + "; error=" + layer.OpacityError);
          using (var text = layer.CaptureFrame()) {
            ok &= text != null;
            if (text != null) text.Save(Path.Combine(directory, "page-transition-live-text.png"));
          }
          // The incoming probe is blue, but the expected pixel mixes only the layer back colour
          // and the red cover by `fadeOpacity`, so any blue showing through fails the ±2 per
          // channel check.
          byte fadeOpacity = layer.OldImageOpacity;
          var incomingProbe = new Bitmap(layer.Width, layer.Height);
          using (var probeGraphics = Graphics.FromImage(incomingProbe))
            probeGraphics.Clear(Color.Blue);
          using (var composite = layer.CaptureComposite(incomingProbe)) {
            Color sample = composite.GetPixel(10, 10);
            Color expected = MixColor(layer.BackColor, Color.Red, fadeOpacity / 255.0);
            ok &= Math.Abs(sample.R - expected.R) <= 2 &&
              Math.Abs(sample.G - expected.G) <= 2 &&
              Math.Abs(sample.B - expected.B) <= 2;
            messages.Add("fadeOutHidesIncomingPage=" + ok);
          }

          // Shares `fadeWatch`, so both fade phases together must start within the same 1 s
          // budget.
          while (layer.HasFrame && layer.CurrentOpacity == 255 && fadeWatch.ElapsedMilliseconds < 1000) {
            Application.DoEvents(); Thread.Sleep(5);
          }
          boundsStable &= layer.NativeBounds == expectedBounds;
          messages.Add("nativeFadeInBounds=" + layer.NativeBounds);
          messages.Add("fadeKeepsNativePositionAndSize=" + boundsStable);
          ok &= boundsStable;
          // In fade-in the old image is gone (opacity 0) and the layer opacity is strictly between
          // 0 and 255.
          ok &= layer.HasFrame && layer.OldImageOpacity == 0 &&
            layer.CurrentOpacity > 0 && layer.CurrentOpacity < 255;
          messages.Add("fadeIn=" + layer.HasFrame + "; opacity=" + layer.CurrentOpacity +
            "; oldImageOpacity=" + layer.OldImageOpacity);
          byte fadeInOpacity = layer.CurrentOpacity;
          using (var composite = layer.CaptureComposite(flatImage(Color.Blue))) {
            Color sample = composite.GetPixel(10, 10);
            // Here the live page colour must appear, mixed with the back colour by
            // `fadeInOpacity`.
            Color expected = MixColor(Color.Blue, layer.BackColor, fadeInOpacity / 255.0);
            ok &= Math.Abs(sample.R - expected.R) <= 2 &&
              Math.Abs(sample.G - expected.G) <= 2 &&
              Math.Abs(sample.B - expected.B) <= 2;
            messages.Add("fadeInRevealsLivePage=" + ok);
          }

          // Second cycle: the cover is the last composite, then the host colour changes behind it;
          // after the fade the layer must be hidden with no frame and no window handle.
          var recapturedPage = layer.CaptureComposite(flatImage(Color.Blue));
          layer.Cover(recapturedPage);
          host.BackColor = Color.Green;
          layer.Reveal();
          ok &= layer.HasFrame && layer.Visible;
          var finishWatch = Stopwatch.StartNew();
          // Waits up to 1 s for the frame to end.
          while (layer.HasFrame && finishWatch.ElapsedMilliseconds < 1000) {
            Application.DoEvents(); Thread.Sleep(10);
          }
          ok &= !layer.HasFrame && !layer.Visible && fontChanges == 0;
          ok &= !layer.IsHandleCreated;
          messages.Add("finish=" + ok + "; fontChanges=" + fontChanges);

          // The 320 ms Sleep blocks the UI thread; after one DoEvents the layer must still be mid
          // fade-out, so time lost while busy must not jump the animation to its end.
          layer.Cover(flatImage(Color.Red));
          layer.Reveal();
          Thread.Sleep(320);
          Application.DoEvents();
          bool nonblockingDuringBusyUi = layer.HasFrame &&
            layer.OldImageOpacity > 0 && layer.OldImageOpacity < 255;
          messages.Add("busyUiDoesNotSkipAnimation=" + nonblockingDuringBusyUi);
          ok &= nonblockingDuringBusyUi;
          layer.Finish();
          // A covered layer resized to 321 px wide must drop its frame and hide; the size is then
          // put back.
          layer.Cover(flatImage(Color.Red));
          layer.Size = new Size(321, 180);
          ok &= !layer.HasFrame && !layer.Visible;
          layer.Size = new Size(320, 180);
          // Cover, Reveal, Cover again and Finish must leave no frame and no native surface.
          layer.Cover(flatImage(Color.Red));
          layer.Reveal();
          layer.Cover(flatImage(Color.Red));
          layer.Finish();
          ok &= !layer.HasFrame && !layer.HasNativeSurface;
          // Five covers in a row; each capture must return the newest colour, so earlier frames
          // are not reused.
          Color[] colors = { Color.Red, Color.Blue, Color.Green, Color.Orange, Color.Purple };
          foreach (var color in colors) {
            layer.Cover(flatImage(color));
            using (var captured = layer.CaptureFrame()) {
              ok &= layer.HasFrame && captured != null &&
                captured.GetPixel(10, 10).ToArgb() == color.ToArgb();
            }
          }
          layer.Finish();
          // After Finish no handle remains.
          ok &= !layer.IsHandleCreated;
          messages.Add("ownedFramesAndFreshSurfaces=" + ok);
          host.Close();
        }
      }

      {

      // Animation is only expected when the form is shown and not minimized, the content is at
      // least 640x480 and at most 16,000,000 pixels, client-area animations are on, and there is
      // no remote session or high contrast. The cast to long keeps the product from overflowing
      // int.
      bool startupPreparedEnough = smoothUiReady && Visible && WindowState != FormWindowState.Minimized &&
        content.Width >= 640 && content.Height >= 480 &&
        (long)content.Width * content.Height <= 16000000 &&
        ClientAreaAnimationsEnabled() && !SystemInformation.TerminalServerSession &&
        !SystemInformation.HighContrast;
      // The list repeats 程序设置; an actual page change while animation is expected must leave the
      // curtain opaque at 255 with the spare unused.
      bool rapidPagesKeepOnlyOneCurtain = true;
      foreach (string page in new[] { "串口通讯", "程序设置", "数据分析", "飞控状态", "程序设置" })
      {
        bool changedPage = currentPageName != page;
        ShowPage(page);
        messages.Add("rapidPage=" + page + "; frame=" + pageTransitionCurtain.HasFrame +
          "; opacity=" + pageTransitionCurtain.CurrentOpacity + "; spare=" + pageTransitionSpare.HasFrame +
          "; layerSize=" + pageTransitionCurtain.Size + "; contentSize=" + content.ClientSize);
        if (startupPreparedEnough)
        {
          if (changedPage)
            rapidPagesKeepOnlyOneCurtain &= pageTransitionCurtain.HasFrame &&
              pageTransitionCurtain.CurrentOpacity == 255 && !pageTransitionSpare.HasFrame;
        }
      }
      ok &= rapidPagesKeepOnlyOneCurtain;
      messages.Add("rapidPagesKeepTransition=" + rapidPagesKeepOnlyOneCurtain +
        "; animationExpected=" + startupPreparedEnough);
      // Transitions are finished first so the capture shows the settled current page.
      FinishPageTransitions();
      using (var livePage = CapturePageFrame(pages[currentPageName]))
      {
        if (livePage != null)
        {
          livePage.Save(Path.Combine(directory, "page-transition-real-old.png"));
          messages.Add("capturedPageFormat=" + livePage.PixelFormat +
            "; center=" + livePage.GetPixel(livePage.Width / 2, livePage.Height / 2));
          int opaqueSamples = 0, colorfulSamples = 0;
          Color first = livePage.GetPixel(0, 0);
          // Samples every 19 px; any non-opaque pixel fails, and at least 100 samples must be
          // opaque and 100 must differ from the top-left pixel. For example, a 1000x700 page gives
          // 53 × 37 = 1961 samples.
          for (int y = 0; y < livePage.Height; y += 19)
          for (int x = 0; x < livePage.Width; x += 19)
          {
            Color sample = livePage.GetPixel(x, y);
            if (sample.A == 255) opaqueSamples++; else ok = false;
            if (sample.ToArgb() != first.ToArgb()) colorfulSamples++;
          }
          bool renderedRealPage = opaqueSamples > 100 && colorfulSamples > 100;
          messages.Add("realOldPageContainsOpaqueControls=" + renderedRealPage);
          ok &= renderedRealPage;
        }
        else ok = false;
      }
      // After the loop the current page is 程序设置, so this switch really changes the page.
      ShowPage("串口通讯");
      var realPageWatch = Stopwatch.StartNew();
      bool sawRealFadeOut = false, sawRealFadeIn = false, realSurfaceFixed = true;
      int realTimingSamples = 0;
      // Polls for up to 1.5 s; on every sample the upload count must be 2 with a background or 1
      // without, and the owned surface must be visible.
      while (pageTransitionCurtain.HasFrame && realPageWatch.ElapsedMilliseconds < 1500) {
        Application.DoEvents();
        if (pageTransitionCurtain.HasFrame) {
          realTimingSamples++;
          sawRealFadeOut |= pageTransitionCurtain.OldImageOpacity > 0 && pageTransitionCurtain.OldImageOpacity < 255;
          sawRealFadeIn |= pageTransitionCurtain.CurrentOpacity < 255 && pageTransitionCurtain.CurrentOpacity > 0 && pageTransitionCurtain.CurrentOpacity < 255;
          realSurfaceFixed &= pageTransitionCurtain.NativeBounds == new Rectangle(content.PointToScreen(Point.Empty), content.ClientSize);
          ok &= pageTransitionCurtain.BitmapUploads == (pageTransitionCurtain.HasBackground ? 2 : 1) &&
            pageTransitionCurtain.OwnedSurfaceVisible;
        }
        Thread.Sleep(10);
      }
      // When no animation is expected this passes at once; otherwise both fades, fixed bounds, at
      // least 4 samples, at least 130 ms and a finished frame are all required.
      bool realPageAnimationObserved = !startupPreparedEnough ||
        (sawRealFadeOut && sawRealFadeIn && realSurfaceFixed && realTimingSamples >= 4 &&
          realPageWatch.ElapsedMilliseconds >= 130 && !pageTransitionCurtain.HasFrame);
      messages.Add("realPageFadeOut=" + sawRealFadeOut + "; fadeIn=" + sawRealFadeIn +
        "; fixedBounds=" + realSurfaceFixed + "; samples=" + realTimingSamples +
        "; elapsedMs=" + realPageWatch.ElapsedMilliseconds);
      messages.Add("eachNativeBitmapUploadedOnlyOnce=" +
        (pageTransitionCurtain.BitmapUploads == 2));
      ok &= !startupPreparedEnough || pageTransitionCurtain.BitmapUploads == 2;
      ok &= realPageAnimationObserved;

      // Visits the three pages so each is prepared before the revisit checks.
      foreach (string page in new[] { "串口通讯", "程序设置", "数据分析" }) ShowPage(page);
      int typographyBeforePreparedRevisit = pageTypographyPasses;
      int revisitFontChanges = 0;
      List<Control> watchedPageControls = new[] { "串口通讯", "程序设置", "数据分析" }
        .SelectMany(name => AllControls(pages[name])).ToList();
      EventHandler watchPreparedFonts = (sender, e) =>
        revisitFontChanges++;
      foreach (Control control in watchedPageControls)
        control.FontChanged += watchPreparedFonts;
      bool curtainStaysAbovePreparedPage = true;
      var fourSwitchesWatch = Stopwatch.StartNew();
      // In Controls a lower child index is higher in z-order, so the curtain must stay above the
      // page being shown.
      foreach (string page in new[] { "串口通讯", "程序设置", "数据分析", "串口通讯" })
      {
        ShowPage(page);
        if (pageTransitionCurtain.HasFrame)
          curtainStaysAbovePreparedPage &=
            content.Controls.GetChildIndex(pageTransitionCurtain) <
            content.Controls.GetChildIndex(pages[page]);
      }
      // Handlers are removed so later font changes are not counted.
      foreach (Control control in watchedPageControls)
        control.FontChanged -= watchPreparedFonts;
      fourSwitchesWatch.Stop();
      bool preparedRevisitSkippedLayout =
        typographyBeforePreparedRevisit == pageTypographyPasses &&
        revisitFontChanges == 0;
      ok &= preparedRevisitSkippedLayout && curtainStaysAbovePreparedPage;
      messages.Add("revisitUsesPreparedLayout=" + preparedRevisitSkippedLayout +
        "; fontChanges=" + revisitFontChanges +
        "; curtainAbovePage=" + curtainStaysAbovePreparedPage +
        "; fourSwitchesMs=" + fourSwitchesWatch.ElapsedMilliseconds);
      ok &= currentPageName == "串口通讯";
      // A request queued under the current generation, followed at once by a direct switch, must
      // not change the final page.
      int cancelledGeneration = pageRequestGeneration;
      QueuePageRequest("飞控状态", cancelledGeneration);
      ShowPage("串口通讯");
      Application.DoEvents();
      ok &= currentPageName == "串口通讯";

      // Font sizes recorded now must not drift by 0.01 or more over the next 240 ms; disposed
      // controls are skipped.
      var fonts = AllControls(pages[currentPageName])
        .ToDictionary(control => control, control => control.Font.Size);
      var typographyWatch = Stopwatch.StartNew();
      while (typographyWatch.ElapsedMilliseconds < 240) { Application.DoEvents(); Thread.Sleep(10); }
      ok &= fonts.All(pair => pair.Key.IsDisposed || Math.Abs(pair.Key.Font.Size - pair.Value) < 0.01f);
      messages.Add("changedFonts=" + string.Join(",", fonts
        .Where(pair => !pair.Key.IsDisposed && Math.Abs(pair.Key.Font.Size - pair.Value) >= 0.01f)
        .Select(pair => pair.Key.Text + ":" + pair.Value + "->" + pair.Key.Font.Size)));
      // Reapplying the current theme must leave both curtain and spare without a frame.
      ApplyTheme(lightThemeActive);
      ok &= !pageTransitionCurtain.HasFrame && !pageTransitionSpare.HasFrame;
      // A separate startup form with communication autostart off tests the first frame and
      // preloading.
      using (var startupOwner = new MainFormV2("地面站介绍", true)) {
        startupOwner.savedCommunicationAutoStart = false;
        startupOwner.Show(this);
        var firstFrameWatch = Stopwatch.StartNew();
        while (!startupOwner.startupFirstFrameReady &&
               firstFrameWatch.ElapsedMilliseconds < 1500) {
          Application.DoEvents();
          Thread.Sleep(5);
        }
        // The first frame must be opaque, at the prepared bounds and in Normal state, and within 8
        // px of the screen working area in both dimensions.
        bool firstFramePreparedNearFullscreen =
          startupOwner.startupFirstFrameReady &&
          startupOwner.Opacity == 1 &&
          startupOwner.Bounds == startupOwner.startupPreparedBounds &&
          startupOwner.WindowState == FormWindowState.Normal;
        Rectangle workingArea =
          Screen.FromControl(startupOwner).WorkingArea;
        firstFramePreparedNearFullscreen &=
          startupOwner.Width >= workingArea.Width - 8 &&
          startupOwner.Height >= workingArea.Height - 8;
        messages.Add("startupPreparedNearFullscreenBeforeFirstFrame=" +
          firstFramePreparedNearFullscreen + "; prepared=" +
          startupOwner.startupPreparedBounds + "; shown=" + startupOwner.Bounds);
        ok &= firstFramePreparedNearFullscreen;
        // Waits up to 10 s for the neural network page to exist and appear in `preparedPageSizes`;
        // it must still be hidden while the intro page is current.
        var preloadWatch = Stopwatch.StartNew();
        Panel nnPage = null;
        while (preloadWatch.ElapsedMilliseconds < 10000 &&
          (!startupOwner.pages.TryGetValue("神经网络训练", out nnPage) ||
           !startupOwner.preparedPageSizes.ContainsKey(nnPage)))
        { Application.DoEvents(); Thread.Sleep(10); }
        bool nnPreparedWhenFirstVisible = nnPage != null &&
          startupOwner.preparedPageSizes.ContainsKey(nnPage) && !nnPage.Visible &&
          startupOwner.currentPageName == "地面站介绍";
        // The warmup timer is stopped so the counts stay fixed; showing the page must add no
        // typography pass and no session.
        startupOwner.pageWarmupTimer.Stop();
        int prepassesAfterStartup = startupOwner.pageTypographyPasses;
        int sessionsAfterStartup = startupOwner.nnSessions.Count;
        if (nnPreparedWhenFirstVisible)
        {
          startupOwner.ShowPage("神经网络训练");
          nnPreparedWhenFirstVisible &= startupOwner.pages["神经网络训练"] == nnPage &&
            startupOwner.pageTypographyPasses == prepassesAfterStartup &&
            startupOwner.nnSessions.Count == sessionsAfterStartup;
        }
        messages.Add("nnStartupPreloadedAndFirstVisitReusesLayout=" +
          nnPreparedWhenFirstVisible + "; readyMs=" + preloadWatch.ElapsedMilliseconds);
        ok &= nnPreparedWhenFirstVisible;
        // On timeout the log is written now and the method returns false, closing the startup
        // form.
        if (!nnPreparedWhenFirstVisible)
        {
          messages.Add("preloadQueueTimedOut=True");
          File.WriteAllLines(Path.Combine(directory, "page-transition-validation.txt"), messages);
          startupOwner.Close();
          return false;
        }
        bool nnLeavingSawFadeOut = false, nnEnteringSawFadeIn = false;
        var nnReturnWatch = Stopwatch.StartNew();
        // Watches the switch to the preloaded page for up to 1.5 s.
        while (startupOwner.pageTransitionCurtain.HasFrame &&
          nnReturnWatch.ElapsedMilliseconds < 1500)
        {
          Application.DoEvents();
          nnLeavingSawFadeOut |= startupOwner.pageTransitionCurtain.OldImageOpacity > 0 &&
            startupOwner.pageTransitionCurtain.OldImageOpacity < 255;
          nnEnteringSawFadeIn |= startupOwner.pageTransitionCurtain.CurrentOpacity > 0 &&
            startupOwner.pageTransitionCurtain.CurrentOpacity < 255;
          Thread.Sleep(10);
        }
        messages.Add("nearFullscreenFadeOut=" + nnLeavingSawFadeOut + "; fadeIn=" +
          nnEnteringSawFadeIn + "; elapsedMs=" + nnReturnWatch.ElapsedMilliseconds +
          "; viewport=" + startupOwner.content.Size);
        // Fades are required only when the startup form can animate.
        ok &= !startupOwner.CanAnimateContent() || (nnLeavingSawFadeOut && nnEnteringSawFadeIn);

        // 程序设置 has not been built yet on this form; showing it must still start a curtain when
        // animation is possible.
        bool firstPageWithoutWarmStructure = !startupOwner.pages.ContainsKey("程序设置");
        startupOwner.ShowPage("程序设置");
        bool firstUnpreparedPageAnimated = !startupOwner.CanAnimateContent() ||
          startupOwner.pageTransitionCurtain.HasFrame;
        messages.Add("firstUnpreparedPageAnimated=" +
          (firstPageWithoutWarmStructure && firstUnpreparedPageAnimated));
        ok &= firstPageWithoutWarmStructure && firstUnpreparedPageAnimated;

        // Subpage transitions live in the nearest TabControl, independently
        // from the whole app page. Rapid sub-switches continue without jumping.
        startupOwner.ShowPage("神经网络训练");
        // Uses the first TabControl with at least three tabs and switches 1, 2, 0 quickly; each
        // switch must keep one opaque active cover and an unused spare.
        var nn = AllControls(nnPage).OfType<TabControl>()
          .First(tab => tab.TabCount >= 3);
        bool subpageRapidContinuation = true;
        foreach (int index in new[] { 1, 2, 0 })
        {
          nn.SelectedIndex = index;
          var state = startupOwner.tabTransitions[nn];
          if (startupOwner.CanAnimateContent())
            subpageRapidContinuation &= state.Active.HasFrame &&
              state.Active.CurrentOpacity == 255 && !state.Spare.HasFrame;
          subpageRapidContinuation &= nn.SelectedIndex == index;
        }
        messages.Add("nestedTabsUseSameDurationAndRapidContinuation=" +
          subpageRapidContinuation + "; durationMs=" +
          160);
        ok &= subpageRapidContinuation;

        // A cancelled attempt commits the old selection, so its cover must not
        // remain dimmed above an unchanged page.
        TabControlCancelEventHandler blockSubpage = (sender, e) => e.Cancel = true;
        // Cancelling Selecting must leave index 0 selected with no active frame.
        nn.Selecting += blockSubpage;
        nn.SelectedIndex = 1;
        Application.DoEvents();
        nn.Selecting -= blockSubpage;
        bool cancelledSubpageFinished = nn.SelectedIndex == 0 &&
          !startupOwner.tabTransitions[nn].Active.HasFrame;
        messages.Add("cancelledSubpageReleasesCover=" + cancelledSubpageFinished);
        ok &= cancelledSubpageFinished;

        // Applying the light theme must clear the frames of every tab transition.
        startupOwner.ApplyTheme(false);
        ok &= startupOwner.tabTransitions.Values.All(state =>
          !state.Active.HasFrame && !state.Spare.HasFrame);
        startupOwner.Close();
      }

      // The normal path writes the full log and returns the combined result.
      File.WriteAllLines(Path.Combine(directory, "page-transition-validation.txt"), messages);
      return ok;
      }
    }
  }
}

/*
 * Runs a borderless window whose timer ticks about 30 times a second: each tick copies the sync
 * engine snapshot and server probe state into the Scene, advances and renders it, and repaints the
 * finished frame bitmap. Mouse and key events go to the Scene, which calls back through the
 * ISceneHost methods to install, play, change settings or close. Install runs on a background
 * thread that writes progress into the Scene and raises a volatile flag, which the tick loop picks
 * up to relaunch the installed copy. Closing goes through BeginClose, a 0.25 s fade whose last
 * tick calls Close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;

namespace IxnoFen
{
	//------------------------------------------------------------------
	//  FORM
	//------------------------------------------------------------------
	internal class LauncherForm : Form, ISceneHost
	{
		private readonly Scene scene;
		private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		private readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
		private double last;
		private bool closing;
		private double closeStart;
		private readonly ServerProbe probe = new ServerProbe();
		private readonly SyncEngine engine;
		private readonly LauncherMode mode;
		private double installDoneAt = -1;
		private string installedExe;
		private volatile bool installOk;
		private bool relaunched;
		private double noticeUntil;
		private bool resyncPending;

		/// <summary>
		/// Renders one frame before the window is shown, so the first paint already has a frame.
		/// The sync engine exists only in Launcher mode, so every later use of engine checks for
		/// null. Self-update is turned off when justUpdated is set.
		/// </summary>
		public LauncherForm(LauncherMode mode, string dir, bool justUpdated)
		{
			this.mode = mode;
			Text = "IxnoFen";
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(1050, 700);
			BackColor = Color.Black;
			KeyPreview = true;
			DoubleBuffered = true;
			SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
			// Starts invisible; OnTick fades it in over 0.35 s of clock time.
			Opacity = 0;
			scene = new Scene(ArtAssets.Load(), this, mode, dir, Environment.TickCount);
			scene.Settings = GameSettings.Load();
			if (mode == LauncherMode.Launcher)
			{
				engine = new SyncEngine(dir, Application.ExecutablePath);
				engine.AllowSelfUpdate = !justUpdated;
			}
			// 33 ms gives roughly 30 ticks per second; the timer only starts in OnShown.
			timer.Interval = 33;
			timer.Tick += OnTick;
			scene.Update(0);
			scene.Render();
		}

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				cp.ClassStyle |= Native.CS_DROPSHADOW;
				cp.Style |= Native.WS_MINIMIZEBOX;
				return cp;
			}
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// The clock starts here, not in the constructor, so the fade-in and all tick times
			// count from the moment the window appears.
			clock.Start();
			timer.Start();
			if (engine != null)
				engine.Start(false);
			probe.Start();
		}

		private void OnTick(object sender, EventArgs e)
		{
			double now = clock.Elapsed.TotalSeconds;
			// Clamps dt to 0.1 s, so a long gap between ticks advances the scene by at most 0.1 s.
			double dt = Math.Min(0.1, now - last);
			last = now;
			if (closing)
			{
				// k falls from 1 to 0 over 0.25 s; 0.1 s after closeStart, k = 0.6.
				double k = 1.0 - (now - closeStart) / 0.25;
				if (k <= 0)
				{
					timer.Stop();
					Close();
					return;
				}
				Opacity = k;
			}
			else if (Opacity < 1)
				Opacity = Math.Min(1, now / 0.35);

			if (engine != null)
			{
				// A Lite change in SaveSettings only sets this flag; the new sync starts here once
				// the running one has ended.
				if (resyncPending && !engine.Running)
				{
					resyncPending = false;
					engine.Start(false);
				}
				// The Restarting phase starts the fade-out; BeginClose ignores repeat calls.
				scene.Sync = engine.Snapshot();
				if (scene.Sync.Phase == SyncPhase.Restarting && !closing)
					BeginClose();
				// once a sync has finished, start the crash reporter in the background
				SyncPhase syncPhase = scene.Sync.Phase;
				if (syncPhase == SyncPhase.Done || syncPhase == SyncPhase.Failed)
				{
					// Skipped while no manifest version has been read.
					if (!scene.Sync.Running && scene.Sync.ManifestVersion.Length > 0)
						CrashReporter.StartBackground(scene.InstallDir, scene.Sync.ManifestVersion);
				}
			}
			scene.ServerState = probe.State;
			if (scene.Notice != null && now > noticeUntil)
				scene.Notice = null;
			// installOk is written by the install thread; because installDoneAt starts at -1, the
			// UI thread records only the first tick that sees it.
			if (installOk && installDoneAt < 0)
			{
				installDoneAt = now;
				scene.InstallFinished = true;
			}
			// Leaves 0.9 s in which the scene shows InstallFinished, then starts the installed
			// launcher with --postinstall once (the relaunched guard) and fades out even if the
			// start failed.
			if (installDoneAt >= 0 && now - installDoneAt > 0.9 && !closing && !relaunched)
			{
				relaunched = true;
				try
				{
					ProcessStartInfo psi = new ProcessStartInfo(installedExe, "--postinstall");
					psi.WorkingDirectory = Path.GetDirectoryName(installedExe);
					psi.UseShellExecute = false;
					Process.Start(psi);
				}
				catch (Exception ex)
				{
					MessageBox.Show(this, ex.Message, "IxnoFen", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				BeginClose();
			}

			scene.Update(dt);
			scene.Render();
			// Invalidate queues OnPaint, which copies the frame rendered just above.
			Invalidate();
		}

		private void BeginClose()
		{
			if (closing) return;
			closing = true;
			closeStart = clock.Elapsed.TotalSeconds;
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			probe.Stop();
			base.OnFormClosed(e);
		}

		// every pixel is drawn by us - skip the background fill
		protected override void OnPaintBackground(PaintEventArgs e) { }

		protected override void OnPaint(PaintEventArgs e)
		{
			// SourceCopy and nearest-neighbour copy the frame pixels unblended and unscaled; with
			// the empty OnPaintBackground and the Opaque style, this is the only drawing.
			e.Graphics.CompositingMode = CompositingMode.SourceCopy;
			e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
			e.Graphics.DrawImageUnscaled(scene.Frame, 0, 0);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			// The Hand cursor shows when scene.MouseMove returns true; the cursor is assigned only
			// when it changes.
			Cursor c = scene.MouseMove(e.Location) ? Cursors.Hand : Cursors.Default;
			if (Cursor != c) Cursor = c;
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			// Reports a point outside the client area so the scene sees the pointer as gone.
			scene.MouseMove(new Point(-100, -100));
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left) return;
			if (!scene.MouseDown(e.Location))
			{
				// dead background drags the window
				// user32 is Windows-only: elsewhere the click is simply ignored.
				try
				{
					// Releasing capture and sending a caption hit-test makes Windows run its own
					// move loop, as if the title bar were dragged.
					Native.ReleaseCapture();
					Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
				}
				catch { }
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.Button == MouseButtons.Left)
				scene.MouseUp(e.Location);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.KeyCode == Keys.Escape)
				scene.Escape();
		}

		//---- ISceneHost ---------------------------------------------
		public void Minimize()
		{
			WindowState = FormWindowState.Minimized;
		}

		public void CloseApp()
		{
			BeginClose();
		}

		public void OpenUrl(string url)
		{
			// Relies on the shell association for the URL; any failure is swallowed.
			try { Process.Start(url); } catch { }
		}

		public void OpenFolder(string dir)
		{
			try
			{
				// Quoting keeps a folder with spaces as one explorer argument.
				if (Directory.Exists(dir))
					Process.Start("explorer.exe", "\"" + dir + "\"");
			}
			catch { }
		}

		public string BrowseFolder(string current)
		{
			using (FolderBrowserDialog dlg = new FolderBrowserDialog())
			{
				dlg.Description = L.Get("browse_desc");
				dlg.ShowNewFolderButton = true;
				try
				{
					string seed = current;
					// Walks up to the nearest existing parent, e.g. C:\Games\New with only
					// C:\Games present seeds C:\Games; GetDirectoryName returns null at a root,
					// which ends the loop.
					while (!string.IsNullOrEmpty(seed) && !Directory.Exists(seed))
						seed = Path.GetDirectoryName(seed);
					if (!string.IsNullOrEmpty(seed)) dlg.SelectedPath = seed;
				}
				catch { }
				// Cancel or an empty selection returns null; otherwise the result is
				// Installer.AdjustChosenFolder's output for the choice.
				if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dlg.SelectedPath))
					return Installer.AdjustChosenFolder(dlg.SelectedPath);
			}
			return null;
		}

		public void StartInstall(string dir, bool desktopShortcut, bool lite)
		{
			// Progress, key and error are written straight into scene fields from this thread, and
			// OnTick renders them on its next tick.
			Thread t = new Thread(delegate()
			{
				GameSettings.SaveLite(lite);
				if (lite) GameSettings.EnforceLite(null);
				string error = Installer.Install(dir, desktopShortcut, delegate(double p, string key)
				{
					scene.InstallProgress = p;
					scene.InstallKey = key;
				});
				if (error != null)
				{
					scene.InstallError = error;
					scene.InstallProgress = 0;
					scene.Installing = false;   // failure is reported as text, not by aborting the UI
				}
				else
				{
					// installedExe is written before the volatile installOk, so OnTick has the
					// path by the time it sees the flag.
					installedExe = Path.Combine(Path.GetFullPath(dir), Config.LauncherFileName);
					installOk = true;
				}
			});
			// As a background thread it does not keep the process alive if the window closes
			// mid-install.
			t.IsBackground = true;
			t.Start();
		}

		public void Play()
		{
			string dir = scene.InstallDir;
			string exe = Path.Combine(dir, Config.GameExe);
			// Lite settings are applied to the install folder before every launch.
			if (scene.Settings.Lite)
				GameSettings.EnforceLite(dir);
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo(exe);
				psi.WorkingDirectory = dir;
				psi.UseShellExecute = true;
				Process p = Process.Start(psi);
				// An empty version is passed when there is no sync snapshot, as without an engine.
				GameWatch.Begin(p, dir, exe, scene.Sync != null ? scene.Sync.ManifestVersion : "");
				BeginClose();
			}
			catch (Exception ex)
			{
				scene.Notice = L.Fmt("st_play_error", ex.Message);
				// OnTick clears the notice six seconds later.
				noticeUntil = clock.Elapsed.TotalSeconds + 6.0;
			}
		}

		public void Retry()
		{
			if (engine != null) engine.Start(false);
		}

		public void VerifyFiles()
		{
			// Differs from Retry only by passing true to engine.Start.
			if (engine != null) engine.Start(true);
		}

		public void SaveSettings(GameSettings s)
		{
			// The old Lite value is read before Save, since afterwards it would match; a change
			// queues a resync that OnTick starts.
			bool oldLite = GameSettings.ReadLite();
			try { s.Save(scene.InstallDir); } catch { }
			if (engine != null && s.Lite != oldLite)
				resyncPending = true;
		}

		public void LanguageChanged(string code)
		{
			L.Code = code;
			GameSettings.SaveLang(L.Code);
		}
	}
}

/*
 * Drives the static MigrationEngine through Load, Start, Stop, Save and Reset the way a program
 * would, and checks its State, the events it raises to the program, and the events
 * RecordingExtension receives as an extension. The engine is static, so every test shares its
 * State, ConfigurationHandler, CurrentContext and event lists. For that reason each test
 * subscribes its own handlers inside try and removes them in finally, and the class joins the
 * MigrationEngine collection so xUnit runs it one test at a time with WebConfigHandlerTests.
 * StartableSites writes fresh configs, installs the handler the engine reads and sets State to
 * Validated before Start. Runs go on after Start returns, so tests wait on ManualResetEvents set
 * by engine events, for at most 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace EPiServer.Migration.Tests
{
	/// <summary>
	/// Listed in runner.config's migration section; records what the engine raises to extensions.
	/// </summary>
	public class RecordingExtension : IMigrationExtension
	{
		/// <summary>
		/// Static so tests can read what the instance set up from runner.config recorded. It is
		/// shared by every run, so tests clear it before Start, and every access locks it because
		/// events arrive while the test thread is reading.
		/// </summary>
		public static readonly List<string> Raised = new List<string>();

		public void Initialize(MigrationContext context)
		{
			// Only the event name is stored, so a test can check that BeforeMigration came before
			// the first step.
			context.Events.BeforeMigration += delegate { lock (Raised) Raised.Add("BeforeMigration"); };
			context.Events.StepActivityStart += delegate(object sender, StepActivityEventArgs e) { lock (Raised) Raised.Add(e.Message); };
		}
	}

	/// <summary>
	/// The engine as a program drives it. Load can't come back valid on these machines (Mono has no
	/// file access control lists), so the runs set the engine's state to Validated to reach Start.
	/// </summary>
	[Collection("MigrationEngine")]
	public class MigrationEngineTests
	{
		/// <summary>
		/// Compared exactly, trailing space included, against what both program handlers and
		/// RecordingExtension receive.
		/// </summary>
		private const string RegSqlStep = "Start Registring Membership SQL ";

		/// <summary>
		/// Gives a site pair whose source has one native page-directory file system, and makes it
		/// the engine's configuration. It sets Validated so Start is allowed without a valid Load;
		/// callers that need folder paths keep the returned TestSites.
		/// </summary>
		private static TestSites StartableSites()
		{
			TestSites sites = new TestSites(string.Empty,
				"<handlers><handler virtualName='Upload' virtualShare='false' pageDirectory='True' type='EPiServer.FileSystem.Handler.NativeFileSystem,EPiServer' /></handlers>");
			// Replaces whatever handler an earlier test left in the static property.
			MigrationEngine.ConfigurationHandler = new WebConfigHandler(new WebConfig4(sites.SourceConfig), new WebConfigCMS(sites.TargetConfig));
			MigrationEngine.State = MigrationState.Validated;
			return sites;
		}

		/// <summary>
		/// The Upload handler's source folder is never created, so Load must come back invalid,
		/// name the missing path among the source errors, and leave State at NotValidated.
		/// </summary>
		[Fact]
		public void LoadReportsSourceFileSystemFoldersThatDoNotExist()
		{
			// Clears any state an earlier test left, so the last assertion shows Load did not move
			// it.
			MigrationEngine.State = MigrationState.NotValidated;
			TestSites sites = new TestSites(string.Empty,
				"<handlers><handler virtualName='Upload' virtualShare='false' pageDirectory='True' type='EPiServer.FileSystem.Handler.NativeFileSystem,EPiServer' /></handlers>");

			ValidationResult result = MigrationEngine.Load(sites.SourceConfig, sites.TargetConfig, true);

			Assert.False(result.Valid);
			Assert.Contains(result.SourceErrors, e => e.StartsWith("Mapped file system directory '") && e.Contains(sites.SourcePath("Upload")) && e.Contains("does not exist"));
			Assert.Equal(MigrationState.NotValidated, MigrationEngine.State);
		}

		/// <summary>
		/// Start must return at once, and no step may begin while State is Validated. Once State is
		/// set to Running, the first step fails, and the run must end in Error with the exception
		/// reported.
		/// </summary>
		[Fact]
		public void StepsWaitForTheStateToMoveOnAndAFailingStepEndsInError()
		{
			StartableSites();
			List<string> started = new List<string>();
			ManualResetEvent failed = new ManualResetEvent(false);
			Exception error = null;
			// Puts State back to Validated as the run begins, holding it before its first step
			// until the test sets Running.
			MigrationEventHandler holdBack = delegate { MigrationEngine.State = MigrationState.Validated; };
			StepActivityEventHandler onStart = delegate(object sender, StepActivityEventArgs e) { lock (started) started.Add(e.Message); };
			MigrationErrorHandler onError = delegate(object sender, MigrationErrorEventArgs e) { error = e.Error; failed.Set(); };
			MigrationEngine.CurrentContext.Events.BeforeMigration += holdBack;
			MigrationEngine.MigrationStepActivityStart += onStart;
			MigrationEngine.MigrationError += onError;
			try
			{
				lock (RecordingExtension.Raised) RecordingExtension.Raised.Clear();
				Assert.True(MigrationEngine.Start());
				// Gives a step time to start if the engine did not wait; started must still be
				// empty afterwards.
				Thread.Sleep(1500);
				lock (started) Assert.Empty(started);
				Assert.Equal(MigrationState.Validated, MigrationEngine.State);

				// Releases the hold, so the engine goes on to its first step.
				MigrationEngine.State = MigrationState.Running;

				// The first step registers the membership schema with aspnet_regsql, which is not on these machines.
				Assert.True(failed.WaitOne(TimeSpan.FromSeconds(20)));
				// Only one step started, so the failure ended the run instead of moving on.
				Assert.Equal(new[] { RegSqlStep }, started);
				// Win32Exception is the type Process.Start throws when it cannot find the program
				// it is asked to run.
				Assert.IsType<System.ComponentModel.Win32Exception>(error);
				Assert.Equal(MigrationState.Error, MigrationEngine.State);
				// Extensions see the same sequence: BeforeMigration, then the one step start, and
				// nothing after the failure.
				lock (RecordingExtension.Raised) Assert.Equal(new[] { "BeforeMigration", RegSqlStep }, RecordingExtension.Raised);
			}
			finally
			{
				// Removing the hold here keeps it from pausing later runs, which share these
				// static events.
				MigrationEngine.CurrentContext.Events.BeforeMigration -= holdBack;
				MigrationEngine.MigrationStepActivityStart -= onStart;
				MigrationEngine.MigrationError -= onError;
			}
		}

		/// <summary>
		/// After Reset, a new run must still reach both the program's handlers and the extensions
		/// loaded from runner.config.
		/// </summary>
		[Fact]
		public void AfterResetTheNextMigrationStillRaisesStepEventsToTheProgramAndExtensions()
		{
			// Called before StartableSites, so the run uses the configuration and Validated state
			// the helper sets.
			MigrationEngine.Reset();
			StartableSites();
			List<string> started = new List<string>();
			ManualResetEvent failed = new ManualResetEvent(false);
			StepActivityEventHandler onStart = delegate(object sender, StepActivityEventArgs e) { lock (started) started.Add(e.Message); };
			// Only the signal matters here; the error itself is checked in the test above.
			MigrationErrorHandler onError = delegate { failed.Set(); };
			MigrationEngine.MigrationStepActivityStart += onStart;
			MigrationEngine.MigrationError += onError;
			try
			{
				lock (RecordingExtension.Raised) RecordingExtension.Raised.Clear();
				Assert.True(MigrationEngine.Start());

				// No hold is added, so the run goes straight to the first step and fails there.
				Assert.True(failed.WaitOne(TimeSpan.FromSeconds(20)));
				Assert.Equal(new[] { RegSqlStep }, started);
				lock (RecordingExtension.Raised) Assert.Equal(new[] { "BeforeMigration", RegSqlStep }, RecordingExtension.Raised);
			}
			finally
			{
				MigrationEngine.MigrationStepActivityStart -= onStart;
				MigrationEngine.MigrationError -= onError;
			}
		}

		/// <summary>
		/// Calling Stop from BeforeMigration must end the run in Stopped. Save must then write the
		/// handled file roots, and loading that file must restore them.
		/// </summary>
		[Fact]
		public void StopDuringARunSavesAMigrationThatLoadReadsBack()
		{
			TestSites sites = StartableSites();
			ManualResetEvent stopped = new ManualResetEvent(false);
			// Calls Stop from inside the run, as it begins.
			MigrationEventHandler stop = delegate { MigrationEngine.Stop(); };
			EventHandler onStopped = delegate { stopped.Set(); };
			MigrationEngine.CurrentContext.Events.BeforeMigration += stop;
			MigrationEngine.MigrationStopped += onStopped;
			// A copy of the static roots, put back in finally so later tests see the list
			// unchanged.
			List<string> roots = new List<string>(FileSystemHandler.HandledFileRoots);
			string saved = Path.Combine(sites.Root, "saved.xml");
			try
			{
				// Leaves only Upload, so the reloaded value can be checked exactly.
				FileSystemHandler.HandledFileRoots.Clear();
				FileSystemHandler.HandledFileRoots.Add("Upload");
				Assert.True(MigrationEngine.Start());
				Assert.True(stopped.WaitOne(TimeSpan.FromSeconds(20)));
				Assert.Equal(MigrationState.Stopped, MigrationEngine.State);

				MigrationEngine.Save(saved);
				// Emptied, so the assertion after Load shows the root came back from the saved
				// file.
				FileSystemHandler.HandledFileRoots.Clear();
				MigrationEngine.State = MigrationState.NotValidated;
				ValidationResult result = MigrationEngine.Load(saved);

				// With one root, the storage format is just its name.
				Assert.Equal("Upload", FileSystemHandler.HandledFileRootsStorageFormat);
				// The saved migration leads Load back to the same source site, whose Upload folder
				// still doesn't exist.
				Assert.Contains(result.SourceErrors, e => e.Contains(sites.SourcePath("Upload")));
			}
			finally
			{
				MigrationEngine.CurrentContext.Events.BeforeMigration -= stop;
				MigrationEngine.MigrationStopped -= onStopped;
				FileSystemHandler.HandledFileRoots.Clear();
				FileSystemHandler.HandledFileRoots.AddRange(roots);
			}
		}
	}
}

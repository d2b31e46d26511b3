/*
 * Parses the command line into static engine settings and one or two file paths, then loads either
 * a source and target configuration pair or a saved migration and prints every validation message.
 * Engine events are hooked to print step progress. The complete, error and stop handlers all end
 * in Finish. After a valid start, the main thread blocks on a reset event while a background
 * thread watches console input for "stop". Finish records the exit code and releases the main
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace EPiServer.Migration
{
	/// <summary>
	/// Console front end of the migration engine: validates and starts a new migration, or
	/// continues a saved one, prints the step events and the log, and on a "stop" line stops the
	/// migration and saves it.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Main waits on this after starting, so the process exits only after Finish signals it.
		/// </summary>
		private static readonly ManualResetEvent _done = new ManualResetEvent(false);
		/// <summary>
		/// Finish stores this before setting _done, so Main reads the final value after WaitOne
		/// returns.
		/// </summary>
		private static int _exitCode;

		public static int Main(string[] args)
		{
			List<string> files = new List<string>();
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--skip-users": MigrationEngine.MigrateUsers = false; break;
					case "--skip-roles": MigrationEngine.MigrateRoles = false; break;
					case "--skip-profiles": MigrationEngine.MigrateProfiles = false; break;
					case "--delete-domain-name": MigrationEngine.DeleteDomainName = true; break;
					// The next argument is the value, and ++i keeps it from being taken as a file;
					// when --properties comes last, the value is empty.
					case "--properties": SiteRequestSupport.PropertiesToConvert = i + 1 < args.Length ? args[++i] : string.Empty; break;
					// Any other argument is a path, made absolute against the current directory.
					default: files.Add(Path.GetFullPath(args[i])); break;
				}
			}
			// Exit code 2 marks bad usage, apart from 1 for an invalid or unstarted migration.
			if (files.Count < 1 || files.Count > 2)
			{
				Console.WriteLine("Usage: EPiServer.MigrationConsole.exe [options] <source web.config> <target web.config>");
				Console.WriteLine("       EPiServer.MigrationConsole.exe [options] <saved migration file>");
				Console.WriteLine("Options: --skip-users --skip-roles --skip-profiles --delete-domain-name --properties <page definition ids, comma-separated>");
				return 2;
			}

			Trace.Listeners.Add(new ConsoleTraceListener());
			MigrationEngine.MigrationStepActivityStart += delegate(object sender, StepActivityEventArgs e) { Console.WriteLine("Step started: {0}", e.Message); };
			MigrationEngine.MigrationStepActivityNotify += delegate(object sender, StepActivityEventArgs e) { Console.WriteLine("Step: {0}", e.Message); };
			MigrationEngine.MigrationStepActivityCompleted += delegate(object sender, StepActivityEventArgs e) { Console.WriteLine("Step completed: {0}", e.Message); };
			MigrationEngine.MigrationComplete += delegate { Finish("Migration completed", 0); };
			MigrationEngine.MigrationError += delegate(object sender, MigrationErrorEventArgs e) { Finish("Migration failed: " + (e.Error != null ? e.Error.Message : string.Empty), 1); };
			MigrationEngine.MigrationStopped += delegate
			{
				// The file goes in the current directory under a name stamped with the local time
				// to the second; that path can be passed back later as the single argument.
				string file = Path.GetFullPath(string.Format("migration-{0:yyyyMMdd-HHmmss}.xml", DateTime.Now));
				MigrationEngine.Save(file);
				Finish("Migration stopped and saved to " + file, 0);
			};

			// Two paths mean source and target configurations; one means a saved migration file.
			ValidationResult result = files.Count == 2 ? MigrationEngine.Load(files[0], files[1], true) : MigrationEngine.Load(files[0]);
			foreach (string error in result.GeneralErrors)
				Console.WriteLine("Error: {0}", error);
			foreach (string error in result.SourceErrors)
				Console.WriteLine("Source error: {0}", error);
			foreach (string error in result.TargetErrors)
				Console.WriteLine("Target error: {0}", error);
			foreach (string warning in result.Warnings)
				Console.WriteLine("Warning: {0}", warning);
			// Warnings print before this check, so they show even when the migration is valid.
			if (!result.Valid)
			{
				Console.WriteLine("The migration is not valid.");
				return 1;
			}

			Console.WriteLine("Migration started; type 'stop' and Enter to stop and save it.");
			if (!MigrationEngine.Start())
				return 1;
			Thread reader = new Thread(ReadCommands);
			// As a background thread, the reader blocked in ReadLine does not keep the process
			// alive once Main returns.
			reader.IsBackground = true;
			reader.Start();
			_done.WaitOne();
			return _exitCode;
		}

		private static void ReadCommands()
		{
			string line;
			// At end of input ReadLine gives null, which ends the loop while the migration runs
			// on.
			while ((line = Console.ReadLine()) != null)
			{
				// Case and surrounding spaces are ignored, and any other line is ignored.
				if (string.Equals(line.Trim(), "stop", StringComparison.OrdinalIgnoreCase))
					MigrationEngine.Stop();
			}
		}

		private static void Finish(string message, int exitCode)
		{
			Console.WriteLine(message);
			_exitCode = exitCode;
			_done.Set();
		}
	}
}

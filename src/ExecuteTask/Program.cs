/*
 * Runs one deployment task from the command line: Main resolves the task type by name, builds it
 * with its parameterless constructor, applies switches and name=value arguments, then executes it
 * and either commits or rolls back. GetTask finds the type by trying assembly-qualified names
 * first and then a TaskNameAttribute search across every DLL beside the executable. The static
 * switch fields are set while arguments are parsed and are read later by RunTask and Quit. Quit
 * reports to standard error and ends the process, optionally recording exceptions in the
 * Application event log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using OBSAVEL.Deployment;

namespace ExecuteTask
{
	class App
	{
		/// <summary>
		/// Set only while Main parses arguments; RunTask reads it to decide between Commit and
		/// Rollback after a successful run.
		/// </summary>
		static bool rollback;
		/// <summary>
		/// Read by Quit as well, so it only takes effect for errors met after the /p argument has
		/// been parsed.
		/// </summary>
		static bool pauseBeforeQuitting;
		static bool debugBreakOnStart;
		static bool safeMode;
		/// <summary>
		/// Holds one entry per task type, including null when a type has no help text, so lookups
		/// are not repeated.
		/// </summary>
		static readonly Dictionary<Type, string> taskHelpTextCache;
	
		static App()
		{
			taskHelpTextCache = new Dictionary<Type, string>();
			
			// Exceptions that escape Main without /s end up here and are logged but not caught.
			AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
			{
				var exception = args.ExceptionObject as Exception;
				
				if (exception != null)
					WriteExceptionToEventLog(exception);
			};
		}

		[STAThread]
		static void Main(string[] args)
		{
			// For example, no arguments prints Usage and exits -1, "/?" alone exits 0, and "/?
			// CopyFiles" or "CopyFiles /?" prints that task's help and exits 0.
			if (args.Length == 0 || args[0] == "/?" || (args.Length > 1 && args[1] == "/?"))
			{
				if (args.Length >= 2 && (args[0] == "/?" || (args.Length > 1 && args[1] == "/?")))
					TaskUsage(args[0] == "/?" ? args[1] : args[0]);
				else
					Usage();

				Environment.Exit(args.Length >= 1 && (args[0] == "/?" || args[1] == "/?") ? 0 : -1);
			}

			var typeName = args[0];
			var taskType = GetTask(typeName);
			var constructor = taskType.GetConstructor(Type.EmptyTypes);

			if (constructor == null)
			{
				// Quit ends the process, so the return below is never reached in practice.
				Quit("{0} does not have a public default constructor.", typeName);
				return;
			}
			
			var task = (DeploymentTask)constructor.Invoke(null);

			// Subscribed before any other task call, so messages from Validate, Execute, Commit
			// and Rollback are printed.
			task.DeploymentEvent += task_DeploymentEvent;

			for (var i = 1; i < args.Length; i++)
			{
				var arg = args[i];
				
				// Switches are matched by lowercase prefix, so "/R" and "/rollback" both set the
				// flag, and they may appear anywhere after the task name.
				if (arg.ToLower().StartsWith("/r"))
				{
					rollback = true;
				}
				else if (arg.ToLower().StartsWith("/p"))
				{
					pauseBeforeQuitting = true;
				}
				else if (arg.ToLower().StartsWith("/d"))
				{
					debugBreakOnStart = true;
				}
				else if (arg.ToLower().StartsWith("/s"))
				{
					safeMode = true;
				}
				else
				{
					var index = arg.IndexOf('=');

					// Rejects both a missing '=' (-1) and an empty name such as "=x" (0); "a=b=c"
					// splits into name "a" and value "b=c".
					if (index <= 0)
					{
						Quit("Invalid property name=value format: {0}", arg);
						return;
					}

					var name = arg.Substring(0, index);
					var value = arg.Substring(index + 1);

					// "$Env=Prod" stores "Prod" under "Env" in the task's context without checking
					// it against any property.
					if (name.StartsWith("$"))
					{
						task.Context[name.Substring(1)] = value;
						continue;
					}

					try
					{
						if (!task.SetProperty(name, value))
						{
							Quit("Property {0} is not valid for {1}.", name, typeName);
							return;
						}
					}
					catch (Exception ex)
					{
						Quit(ex, "An error occured while setting property {0} to value '{1}'.", name, value);
						return;
					}
				}
			}
			
			// A failed validation is only reported; execution still goes ahead.
			if (!task.Validate())
				Console.WriteLine("Validation failed for {0}.", typeName);
			
			if (debugBreakOnStart)
			{
				// Launch prompts to attach a debugger when none is present; otherwise execution
				// stops at a breakpoint in the attached one.
				if (!Debugger.IsAttached)
					Debugger.Launch();
				else
					Debugger.Break();
			}
			
			if (safeMode)
			{
				try
				{
					RunTask(task, typeName);
				}
				catch (Exception ex)
				{
					// The whole command line is echoed so the failing invocation can be repeated.
					Quit(ex, "An exception occurred while executing `{0}`.", string.Join(" ", args));
					
					return;
				}
			}
			else
			{
				RunTask(task, typeName);
			}
			
			if (pauseBeforeQuitting)
				Pause();
		}

		static void RunTask(DeploymentTask task, string typeName)
		{
			// With /r a successful run is never committed: the user presses Enter and the task is
			// rolled back instead.
			if (task.Execute())
			{
				if (rollback)
				{
					Console.WriteLine("Execution succeeded for {0}.", typeName);
					Console.WriteLine("Press any key to rollback actions performed by {0}.", typeName);
					Console.ReadLine();

					task.Rollback();
				}
				else
				{
					task.Commit();
					Console.WriteLine("Execution succeeded for {0}.", typeName);
				}
			}
			else
			{
				// A failed Execute is always rolled back, and the nonzero exit code lets calling
				// scripts detect the failure.
				task.Rollback();
				Console.WriteLine("Execution failed for {0}.", typeName);
				Environment.ExitCode = -1;
			}
		}

		static Type GetTask(string typeName)
		{
			// For "CopyFiles" the three attempts are "CopyFiles", "CopyFiles,OBSAVEL.Deployment"
			// and "OBSAVEL.Deployment.CopyFiles,OBSAVEL.Deployment".
			Type taskType = Type.GetType(typeName);

			if (taskType == null)
			{
				taskType = Type.GetType(typeName + ",OBSAVEL.Deployment");
			}
			
			if (taskType == null)
			{
				taskType = Type.GetType("OBSAVEL.Deployment." + typeName + ",OBSAVEL.Deployment");
			}

			if (taskType == null)
			{
				// Each DLL in the executable's folder is loaded by file name so its task types
				// become visible to the scan below.
				var assemblyFiles = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.dll");

				foreach (var assemblyFile in assemblyFiles)
				{
					try
					{
						AppDomain.CurrentDomain.Load(Path.GetFileNameWithoutExtension(assemblyFile));
					}
					catch (Exception ex)
					{
						// A DLL that fails to load is logged and skipped, so one bad file does not
						// stop the search.
						WriteExceptionToEventLog(ex);
					}
				}
				
				var assemblies = AppDomain.CurrentDomain.GetAssemblies();
				
				foreach (var assembly in assemblies)
				{
					var types = assembly.GetTypes();
					
					foreach (var type in types)
					{
						var attribs = (TaskNameAttribute[])type.GetCustomAttributes(typeof(TaskNameAttribute), false);
						
						Debug.WriteLine(type.FullName);
						
						// Matches the first TaskNameAttribute case-insensitively; a type found
						// this way skips the strict subclass check that applies further down.
						if (typeof(DeploymentTask).IsAssignableFrom(type) && attribs.Length > 0 && String.Compare(attribs[0].Name, typeName, StringComparison.OrdinalIgnoreCase) == 0)
							return type;
					}
				}
				
				Quit("{0} in not a valid type name.", typeName);

				return null;
			}

			// A type resolved by name must derive from DeploymentTask; DeploymentTask itself is
			// rejected.
			if (!taskType.IsSubclassOf(typeof(DeploymentTask)))
			{
				Quit("{0} in not a subclass of OBSAVEL.Deployment.DeploymentTask.", typeName);
				return null;
			}
			
			return taskType;
		}

		static void Quit(string message, params object[] args)
		{
			Quit(null, message, args);
		}

		static void Quit(Exception exception, string message, params object[] args)
		{
			// The message is a composite format string filled from args.
			Console.Error.WriteLine(message, args);

			if (exception != null)
			{
				Console.Error.WriteLine();
				Console.Error.WriteLine("Exception:\n{0}", exception.Message);
				Console.Error.WriteLine();
				Console.Error.WriteLine("Stack:\n{0}", exception.StackTrace);

				if (WriteExceptionToEventLog(exception))
				{
					Console.Error.WriteLine();
					Console.Error.WriteLine("This information has also been recorded in the Windows event log.");
				}
			}

			if (pauseBeforeQuitting)
				Pause();

			// Always exits with -1, so every caller of Quit ends the process here.
			Environment.Exit(-1);
		}

		static void Pause()
		{
			Console.Write("Press any key to continue . . . ");
			Console.ReadKey();
		}

		static void Usage()
		{
			// Sorting by task name gives an alphabetical list, and Add throws if two loaded types
			// declare the same task name.
			var taskNames = new SortedDictionary<string, string>();
			int longestTaskNameLength = 0;
			
			// Only assemblies already loaded are scanned, unlike GetTask, which also loads the
			// DLLs next to the executable.
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				foreach (var type in assembly.GetTypes().Where(t => typeof(DeploymentTask).IsAssignableFrom(t)))
				{
					var attribs = (TaskNameAttribute[])type.GetCustomAttributes(typeof(TaskNameAttribute), false);
					
					if (attribs.Length == 0)
						continue;
					
					taskNames.Add(attribs[0].Name, type.FullName);
					
					if (attribs[0].Name.Length > longestTaskNameLength)
						longestTaskNameLength = attribs[0].Name.Length;
				}
			}
			
			Console.WriteLine("USAGE:");
			Console.WriteLine("   ExecuteTask.exe (/? [TaskName]) | ([TaskName] /?)");
			Console.WriteLine("   ExecuteTask.exe (TaskName [/r] [/p] Param1=Value1 [Param2=Value2 .. ParamN=ValueN])");
			Console.WriteLine("");
			Console.WriteLine("ARGUMENTS:");
			Console.WriteLine("   /?            - Lists this help message (when used with TaskName, provides info about that task)");
			Console.WriteLine("   TaskName      - short name or the assembly qualified name of a DeploymentTask");
			Console.WriteLine("   /r[ollback]   - Forces a rollback for testing tasks without perm");
			Console.WriteLine("   /p[ause]      - Pause before quitting (useful for testing)");
			Console.WriteLine("   /d[ebug]      - Launch the debugger before the task begins executing (useful for testing)");
			Console.WriteLine("   /s[afe]       - Avoid application crashes due to unhandled exceptions");
			Console.WriteLine("");
			Console.WriteLine("TASK PARAMETERS:");
			Console.WriteLine("   Param1=Value1 - name/value pairs assigned to the task or context. Names starting with $ are context values.");
			Console.WriteLine("");
			Console.WriteLine("OVERVIEW:");
			Console.WriteLine("   Executes a DeploymentTask subclass using the specified parameter values.");
			Console.WriteLine("");
			Console.WriteLine("TASKS:");

			foreach (var taskName in taskNames)
			{
				Console.Write("   {0}:", taskName.Key);
				// Pads each name to the longest plus two; with a longest name of 10, "Copy" gets 8
				// spaces, so the type names line up.
				Console.Write(new string(' ', longestTaskNameLength + 2 - taskName.Key.Length));
				Console.Write("{0}\n", taskName.Value);
			}
		}

		static void TaskUsage(string taskName)
		{
			// An unknown name makes GetTask call Quit, which ends the process before any help is
			// printed.
			var taskType = GetTask(taskName);
			var attribs = (TaskNameAttribute[])taskType.GetCustomAttributes(typeof(TaskNameAttribute), false);

			Console.WriteLine();
			Console.WriteLine("TASK:");
			
			if (attribs.Length > 0)
				Console.WriteLine("   {1}:  {0}", taskType.FullName, attribs[0].Name);
			else
				Console.WriteLine("   {0}", taskType.FullName);

			var helpText = GetHelpText(taskType);
			
			if (!string.IsNullOrEmpty(helpText))
			{
				Console.WriteLine();
				Console.WriteLine("DESCRIPTION:");
				Console.WriteLine("   {0}", helpText);
			}

			Console.WriteLine();
			Console.WriteLine("PARAMETERS:");
			
			// Walks from the task type up the hierarchy, stopping before DeploymentTask, so only
			// task-specific properties are listed.
			for (var type = taskType; type != typeof(DeploymentTask); type = type.BaseType)
			{
				var properties = type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);

				foreach (PropertyInfo property in properties)
				{
					// Only writable properties whose type lives under the System namespace are
					// shown.
					if (property.CanWrite && property.PropertyType.FullName.StartsWith("System."))
						Console.WriteLine("   {0}:  {1}", property.Name, property.PropertyType.Name);
				}
			}

			Console.WriteLine();
		}

		static string GetHelpText(Type taskType)
		{
			string helpText;

			if (!taskHelpTextCache.TryGetValue(taskType, out helpText))
			{
				// A TaskHelpTextAttribute takes priority over a public static HelpText property;
				// SingleOrDefault throws if more than one attribute is present.
				var attrib = taskType.GetCustomAttributes(typeof(TaskHelpTextAttribute), false).OfType<TaskHelpTextAttribute>().SingleOrDefault();

				if (attrib != null)
					helpText = attrib.HelpText;
				else
				{
					var helpTextProperty = taskType.GetProperty("HelpText", BindingFlags.Public | BindingFlags.Static);
				
					if (helpTextProperty != null)
						helpText = (string)helpTextProperty.GetValue(null, null);
				}
				
				taskHelpTextCache.Add(taskType, helpText);
			}

			return helpText;
		}
		static void task_DeploymentEvent(object sender, DeploymentEventArgs args)
		{
			// Errors go to standard error; other event types go to standard output, prefixed with
			// their type name.
			if (args.Type == DeploymentEventType.Error)
				Console.Error.WriteLine("Error:  {0}", args.Message);
			else
				Console.WriteLine("{0}:  {1}", args.Type, args.Message);
		}
		
		/// <summary>
		/// Returns false when the entry could not be written, so that logging never ends the program.
		/// </summary>
		static bool WriteExceptionToEventLog(Exception exception)
		{
			// Registering the "ExecuteTask" source under the Application log can itself throw, and
			// that is caught below like any other failure.
			try
			{
				if (!EventLog.SourceExists("ExecuteTask"))
					EventLog.CreateEventSource("ExecuteTask", "Application");

				using (var eventLog = new EventLog("Application", ".", "ExecuteTask"))
				{
					var message = string.Format("Exception:\n{0}\n\nStack:\n{1}", exception.Message, exception.StackTrace);

					eventLog.WriteEntry(message, EventLogEntryType.Error);
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}

/*
 * Runs one DeploymentTask subclass from the command line. The first argument picks the task type
 * by name, and the task is built with its public parameterless constructor. Each later name=value
 * argument is set as a task property, or as a Context entry when the name starts with $. The task
 * is then validated and executed, and afterwards committed or rolled back. The static flags are
 * set while the arguments are parsed and read at the end of Main and in Quit. Quit ends the
 * process, so no code after a call to it runs.
 */
using System;
using System.IO;
using System.Reflection;

namespace OBSAVEL.Deployment.ExecuteTask
{
    class App
    {
        #region Fields

        /// <summary>
        /// Set by any argument starting with "/r" in any case. After a successful Execute it makes
        /// the run wait for input and then roll back instead of committing.
        /// </summary>
        static bool rollback = false;
        /// <summary>
        /// Set by "/p". Quit reads it too, so a bad argument that comes before "/p" quits without
        /// pausing.
        /// </summary>
        static bool pauseBeforeQuitting = false;

        #endregion

        #region Main

        [STAThread]        
        static void Main(string[] args)
        {
            // With no arguments, general usage is printed and the exit code is -1. "/?" alone
            // prints general usage, and "/? Name" prints that task's parameters; both exit with 0.
            if (args.Length == 0 || args[0] == "/?")
            {
                if (args.Length >= 2 && args[0] == "/?")
                    TaskUsage(args[1]);
                else
                    Usage();

                Environment.Exit((args.Length >= 1 && args[0] == "/?") ? 0 : -1);
            }

            string taskName = args[0];

            // GetTask quits the process when it finds nothing, so taskType is never null past this
            // point.
            Type taskType = GetTask(taskName);            

            ConstructorInfo constructor = taskType.GetConstructor(Type.EmptyTypes);

            if (constructor == null)            
                Quit("{0} does not have a public default constructor.", taskName);

            DeploymentTask task = (DeploymentTask)constructor.Invoke(null);

            // Subscribed before any property is set, so any event the task raises from here on is
            // written to the console.
            task.DeploymentEvent += new DeploymentEventHandler(task_DeploymentEvent);

            for (int i = 1; i < args.Length; i++)
            {
                string s = args[i];

                // The check is only on the prefix, so "/rollback" and "/R" also count, and such
                // flags are never checked for '='.
                if (s.ToLower().StartsWith("/r"))                
                {
                    rollback = true;
                    continue;
                }
                
                if (s.ToLower().StartsWith("/p"))                
                {
                    pauseBeforeQuitting = true;
                    continue;
                }
                
                // Splits on the first '=', so "Path=a=b" gives the name Path and the value "a=b".
                // A result of -1 (no '=') or 0 (empty name, as in "=x") is rejected, while "Name="
                // gives an empty value.
                int j = s.IndexOf('=');

                if (j <= 0)
                    Quit("Invalid property name=value format: {0}", s);
                
                string name = s.Substring(0, j);
                string value = s.Substring(j + 1);

                // "$Env=Test" stores "Test" under the key "Env" without going through SetProperty.
                // A repeated key overwrites the earlier value.
                if (name.StartsWith("$"))
                {
                    task.Context[name.Substring(1)] = value;
                    continue;
                }

                // False from SetProperty means the name is not accepted. Exceptions thrown while
                // setting, such as a conversion error, are reported with their text.
                try
                {
                    if (!task.SetProperty(name, value))
                        Quit("Property {0} is not valid for {1}.", name, taskName);
                }
                catch (Exception ex)
                {
                    Quit("An error occured while setting property {0} to value '{1}': {2}", name, value, ex);
                }
            }

            // The result is only printed, and Execute runs whether or not validation passed.
            if (!task.Validate())
                Console.WriteLine("Validation failed for {0}.", taskName);

            if (task.Execute())
            {
                if (rollback)
                {
                    Console.WriteLine("Execution succeeded for {0}.", taskName);
                    Console.WriteLine("Press any key to rollback actions performed by {0}.", taskName);
                    Console.ReadLine();

                    task.Rollback();
                }
                else
                {
                    task.Commit();
                    Console.WriteLine("Execution succeeded for {0}.", taskName);
                }
            }
            else
            {
                // On failure the exit code is set rather than calling Environment.Exit, so the
                // pause below still happens.
                task.Rollback();
                Console.WriteLine("Execution failed for {0}.", taskName);
                Environment.ExitCode = -1;
            }

            if (pauseBeforeQuitting)
            {
                Console.WriteLine("Press ENTER to continue . . .");
                Console.ReadLine();
            }
        }

        #endregion

        #region Methods                

        /// <summary>
        /// Tries the name as given, then as a type in OBSAVEL.Deployment, then with the namespace
        /// prefixed, and finally by TaskNameAttribute across every DLL beside the executable. Types
        /// found by attribute return early and skip the subclass check below.
        /// </summary>
        static Type GetTask(string typeName)
        {
            // For a short name such as "CopyFiles", the last attempt below becomes
            // "OBSAVEL.Deployment.CopyFiles,OBSAVEL.Deployment".
            Type type = Type.GetType(typeName);

            if (type == null)
                type = Type.GetType(typeName + ",OBSAVEL.Deployment");

            if (type == null)
                type = Type.GetType("OBSAVEL.Deployment." + typeName + ",OBSAVEL.Deployment");

            if (type == null)
            {
                // Each DLL beside the executable is loaded by its file name used as an assembly
                // name. Load failures are swallowed so that one bad file does not stop the search.
                string[] files = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.dll");

                foreach(string file in files)
                {
                    try { AppDomain.CurrentDomain.Load(Path.GetFileNameWithoutExtension(file)); }
                    catch {}
                }
                
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (Type t in assembly.GetTypes())
                    {
                        TaskNameAttribute[] names = (TaskNameAttribute[])t.GetCustomAttributes(typeof(TaskNameAttribute), false);

                        System.Diagnostics.Debug.WriteLine(t.FullName);

                        if (typeof(DeploymentTask).IsAssignableFrom(t) && names.Length > 0)
                        {
                            // The match is exact and case-sensitive, and only the first
                            // TaskNameAttribute is compared.
                            if (names[0].Name == typeName)
                                return t;
                        }
                    }
                }

                // Quit never returns, so only types found by the first three lookups reach the
                // subclass check.
                Quit("{0} in not a valid type name.", typeName);
            }

            // IsSubclassOf is false for DeploymentTask itself, so the base class cannot be run
            // directly.
            if (!type.IsSubclassOf(typeof(DeploymentTask)))
                Quit("{0} in not a subclass of OBSAVEL.Deployment.DeploymentTask.", typeName);

            return type;
        }

        static void Quit(string message, params object[] args)
        {
            Console.WriteLine(message, args);

            if (pauseBeforeQuitting)
            {
                Console.WriteLine("Press ENTER to continue . . .");
                Console.ReadLine();
            }

            Environment.Exit(-1);
        }

        static void Usage()
        {           
            Console.WriteLine("USAGE:");
            Console.WriteLine("  ExecuteTask.exe (/? [TaskName]) | (TaskName [/r] [/p] Param1=Value1 [Param2=Value2 .. ParamN=ValueN])");
            Console.WriteLine();
            Console.WriteLine("ARGUMENTS:");
            Console.WriteLine("  /?            - Lists this help message");
            Console.WriteLine("  TaskName      - short name or the assembly qualified name of a DeploymentTask");
            Console.WriteLine("  /r            - Force rollback (useful for testing)");
            Console.WriteLine("  /p            - Pause before quitting (useful for testing)");
            Console.WriteLine("  TaskName      - the assembly qualified name of the DeploymentTask subclass to execute");
            Console.WriteLine("  Param1=Value1 - name/value pairs assigned to the task or context. Names starting with $ are context values.");
            Console.WriteLine();
            Console.WriteLine("OVERVIEW:");
            Console.WriteLine("Executes a DeploymentTask subclass using the specified parameter values.");
            Console.WriteLine();
            Console.WriteLine("TASKS:");

            // Only assemblies already loaded are listed. Unlike GetTask, this loads no DLLs from
            // the folder, so tasks in unloaded DLLs are not shown.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type type in assembly.GetTypes())
                {
                    TaskNameAttribute[] names = (TaskNameAttribute[])type.GetCustomAttributes(typeof(TaskNameAttribute), false);

                    if (typeof(DeploymentTask).IsAssignableFrom(type) && names.Length > 0)
                        Console.WriteLine("  {1}:   {0}", type.FullName, names[0].Name);
                }
            }
        }

        /// <summary>
        /// Walks from the task type up its base types until it reaches DeploymentTask. At each
        /// level it prints the public instance properties declared there, so inherited parameters
        /// appear after the task's own.
        /// </summary>
        static void TaskUsage(string taskName)
        {
            Type type = GetTask(taskName);
            TaskNameAttribute[] names = (TaskNameAttribute[])type.GetCustomAttributes(typeof(TaskNameAttribute), false);

            Console.WriteLine();
            Console.WriteLine("TASK:");

            if (names.Length > 0)
                Console.WriteLine("  {1}:  {0}", type.FullName, names[0].Name);
            else
                Console.WriteLine("  {0}", type.FullName);

            Console.WriteLine();
            Console.WriteLine("PARAMETERS:");

            while(type != typeof(DeploymentTask))
            {                
                PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public);

                foreach (PropertyInfo property in properties)
                {
                    // Only writable properties whose type is in a System namespace are shown, such
                    // as System.String or System.Int32. Other property types are left out.
                    if (property.CanWrite && property.PropertyType.FullName.StartsWith("System."))
                        Console.WriteLine("  {0}:  {1}", property.Name, property.PropertyType.Name);
                }
                
                type = type.BaseType;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Writes each task event as its type and message, for example "Type:  Message".
        /// </summary>
        static void task_DeploymentEvent(object sender, DeploymentEventArgs args)
        {
            Console.WriteLine("{0}:  {1}", args.Type, args.Message);
        }

        #endregion
    }
}

/*
 * Stands in for AutoCAD as the host program: opens one empty drawing, loads the plug-in assembly
 * given on the command line as NETLOAD does, creates its ExtensionApplication and calls
 * Initialize, then reads commands at a "Command:" prompt. A [CommandMethod] name runs that method
 * on the main thread with CMDACTIVE and CMDNAMES set; SELECT followed by handles or ALL sets the
 * pickfirst selection; QUIT calls Terminate and ends. While it waits for input it raises Idle on
 * the main thread, and a selection prompt takes the next input line. The end of standard input is
 * not QUIT: the host goes on serving until QUIT or until it is stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost
{
    internal static class Program
    {
        private static readonly BlockingCollection<string> Input = new BlockingCollection<string>();

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AcadHost PATH/AlraLia.dll");
                return 2;
            }

            Document drawing = Application.DocumentManager.Add("");
            Application.DocumentManager.MdiActiveDocument = drawing;
            Assembly plugin = Assembly.LoadFrom(args[0]);
            var application = (IExtensionApplication)Activator.CreateInstance(plugin.GetCustomAttribute<ExtensionApplicationAttribute>().Type);
            application.Initialize();
            Dictionary<string, MethodInfo> commands = plugin.GetCustomAttributes<CommandClassAttribute>()
                .SelectMany(attribute => attribute.Type.GetMethods())
                .Where(method => method.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(method => method.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
            var commandObjects = new Dictionary<Type, object>();

            Editor.SelectionPrompt = message =>
            {
                Console.Write(message);
                string answer;
                return Input.TryTake(out answer, Timeout.Infinite) ? answer : null;
            };
            var reader = new Thread(ReadInput) { IsBackground = true };
            reader.Start();

            while (true)
            {
                Console.Write("\nCommand: ");
                string line;
                while (!Input.TryTake(out line, 50))
                {
                    // With the input closed TryTake no longer waits, so the loop waits itself.
                    if (Input.IsCompleted)
                    {
                        Thread.Sleep(50);
                    }
                    Application.RaiseIdle();
                }
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                string name = words[0].ToUpperInvariant();
                MethodInfo command;
                if (name == "QUIT")
                {
                    application.Terminate();
                    return 0;
                }
                if (name == "SELECT")
                {
                    Document active = Application.DocumentManager.MdiActiveDocument;
                    active.Editor.SetImpliedSelection(active.Editor.FindObjects(string.Join(" ", words.Skip(1))));
                    Console.Write(active.Editor.SelectImplied().Value?.Count ?? 0);
                    Console.Write(" found");
                }
                else if (commands.TryGetValue(name, out command))
                {
                    if (!command.IsStatic && !commandObjects.ContainsKey(command.DeclaringType))
                    {
                        commandObjects[command.DeclaringType] = Activator.CreateInstance(command.DeclaringType);
                    }
                    Application.SetSystemVariable("CMDACTIVE", 1);
                    Application.SetSystemVariable("CMDNAMES", name);
                    try
                    {
                        command.Invoke(command.IsStatic ? null : commandObjects[command.DeclaringType], null);
                    }
                    finally
                    {
                        Application.SetSystemVariable("CMDACTIVE", 0);
                        Application.SetSystemVariable("CMDNAMES", "");
                    }
                }
                else
                {
                    Console.Write("Unknown command \"" + name + "\".");
                }
            }
        }

        /// <summary>
        /// Hands each input line to the main thread; the end of input only stops this reader.
        /// </summary>
        private static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Input.Add(line);
            }
            Input.CompleteAdding();
        }
    }
}

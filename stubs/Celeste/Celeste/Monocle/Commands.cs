// Stand-in for Monocle.Commands (the debug console): [Command] methods are found by attribute and run from a console line; Log records lines and prints them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace Monocle {
    public partial class Commands {
        public bool Enabled = true, Open;
        public List<string> Lines = new List<string>();
        private readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>();

        public void Log(object obj) => Log(obj, Color.White);

        public void Log(object obj, Color color) {
            foreach (string line in (obj?.ToString() ?? "null").Split('\n')) {
                Lines.Add(line);
                Console.WriteLine(line);
            }
        }

        // Runs a console line: the first word names the command, the rest are its arguments (not while the console is disabled).
        public void EnterCommand(string line) {
            if (!Enabled) {
                Log("The console is disabled", Color.Yellow);
                return;
            }
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0)
                ExecuteCommand(words[0].ToLowerInvariant(), words.Skip(1).ToArray());
        }

        public void ExecuteCommand(string command, string[] args) {
            if (!commands.ContainsKey(command))
                FindCommands();
            if (!commands.TryGetValue(command, out MethodInfo method)) {
                Log($"Command '{command}' not found", Color.Yellow);
                return;
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++) {
                Type type = parameters[i].ParameterType;
                if (i < args.Length)
                    values[i] = type == typeof(string) ? args[i] : Convert.ChangeType(args[i], type, CultureInfo.InvariantCulture);
                else
                    values[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            try {
                method.Invoke(null, values);
            } catch (TargetInvocationException e) {
                Log(e.InnerException.ToString(), Color.Red);
            }
        }

        private void FindCommands() {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                Type[] types;
                try {
                    types = assembly.GetTypes();
                } catch (ReflectionTypeLoadException e) {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                try {
                    foreach (Type type in types)
                        foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                            if (method.GetCustomAttribute<Command>() is Command attr)
                                commands[attr.Name] = method;
                } catch (TypeLoadException) {
                    // An assembly whose attributes can't load (a test host's) holds no commands.
                }
            }
        }
    }

    // Stand-in for Monocle.Command: marks a static method as a debug-console command.
    [AttributeUsage(AttributeTargets.Method)]
    public class Command : Attribute {
        public string Name, Help;

        public Command(string name, string help) {
            Name = name;
            Help = help;
        }
    }
}

/*
 * Maps command names to CommandBase instances found by reflection. Init scans every type in the
 * loaded assemblies that is assignable to CommandBase, including CommandBase itself. For each one
 * it creates an instance with the parameterless constructor, reads the public CommandName field
 * and stores that instance in the shared static map. GetCommand looks names up in that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataContract.Command
{
    public class CommandFactory
    {
        private static Dictionary<string, CommandBase> dictMaps = new Dictionary<string, CommandBase>();

        private static void Init()
        {
            var cmdType = typeof(CommandBase);
            var extTypes = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(s => s.GetTypes())
                .Where(p => cmdType.IsAssignableFrom(p));

            if (extTypes != null)
            {
                foreach (var t in extTypes)
                {
                    var tname = t.FullName;
                    var fieldInfoName = t.GetField("CommandName", System.Reflection.BindingFlags.Public);
                    var instance = Activator.CreateInstance(t);
                    var command = fieldInfoName.GetValue(instance) == null ? "" : fieldInfoName.GetValue(instance).ToString();
                    // A null CommandName is stored under an empty key, and a later type with the
                    // same name replaces the earlier one.
                    dictMaps[command] = instance as CommandBase;
                }
            }
        }

        public static CommandBase GetCommand(string name)
        {
            CommandBase cmd = null;
            if (dictMaps.TryGetValue(name, out cmd))
            {
                return cmd;
            }

            // An unknown name throws instead of returning null; each call for a known name returns
            // the same stored instance.
            throw new NotImplementedException("Not implemented " + name);
        }
    }
}

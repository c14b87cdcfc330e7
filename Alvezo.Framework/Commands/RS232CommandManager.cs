/*
 * Builds the command list the first time Instance is read and reuses it on every later read. Each
 * Command element of the XML file becomes one RS232Command, built from its Name attribute and its
 * Code attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Alvezo.Framework.Commands
{
    /// <summary>
    /// The unit's commands, read once from Commands.xml beside the program.
    /// </summary>
    public class RS232CommandManager
    {
        private static RS232CommandManager instance;

        private RS232CommandManager(string path)
        {
            // Code is read as hexadecimal text, so Code="F5" gives 245; text that is not hex, or
            // that is above FF, makes Convert.ToByte throw.
            this.Commands = XDocument.Load(path).Root.Elements("Command")
                .Select(command => new RS232Command((string)command.Attribute("Name"), Convert.ToByte((string)command.Attribute("Code"), 16)))
                .ToList();
        }

        public static RS232CommandManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RS232CommandManager(Path.Combine(AppContext.BaseDirectory, "Commands.xml"));
                }

                return instance;
            }
        }

        public List<RS232Command> Commands { get; }
    }
}

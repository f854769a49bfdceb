namespace BelleLor.Classes.helpers
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// One step of a tutorial: the control it points at, how long it shows, and its text.
    /// </summary>
    public class clsHelpStep
    {
        public string ControlName { get; set; }
        public double Seconds { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// One tutorial, read from a .tut file: the first line is its name, then one step a line,
    /// "ControlName;Seconds;Text".
    /// </summary>
    public class clsHelpQueue
    {
        public string name = "";
        public List<clsHelpStep> steps = new List<clsHelpStep>();

        public static clsHelpQueue initializeFromFile(string path)
        {
            clsHelpQueue tmpHelpQueue = new clsHelpQueue();
            string[] lines = File.ReadAllLines(path);
            if (lines.Length > 0)
                tmpHelpQueue.name = lines[0].Trim();
            foreach (string line in lines.Skip(1).Where(x => x.Trim() != ""))
            {
                string[] parts = line.Split(new char[] { ';' }, 3);
                tmpHelpQueue.steps.Add(new clsHelpStep()
                {
                    ControlName = parts[0].Trim(),
                    Seconds = double.Parse(parts[1], CultureInfo.InvariantCulture),
                    Text = parts.Length > 2 ? parts[2].Trim() : ""
                });
            }
            return tmpHelpQueue;
        }

        /// <summary>
        /// Sum of the steps' seconds.
        /// </summary>
        public double getLengthOfTutorial()
        {
            return this.steps.Sum(x => x.Seconds);
        }

        /// <summary>
        /// The steps' control names, in order.
        /// </summary>
        public List<string> getInvolvedControls()
        {
            return this.steps.Select(x => x.ControlName).ToList();
        }
    }
}

/*
 * Builds a clickable list of tutorials from the ".tut" files in a folder and raises
 * onTutorialPlaybackRequested with the chosen tutorial's queue when a label is clicked.
 * initializeTutorialList fills the visible panel and linkList together, keying each queue by its
 * label's Name. The click handler looks the queue up by that same Name, so the panel and the
 * dictionary must always be rebuilt as a pair. The constructor and the button both reload from the
 * default folder.
 */
namespace BelleLor
{
    using BelleLor.Classes.helpers;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    public partial class ucHelp : UserControl
    {
        public delegate void tutorialPlaybackRequested(clsHelpQueue requestedHelpQueue);
        public event tutorialPlaybackRequested onTutorialPlaybackRequested;
        public MainWindow tmpMainWindow;
        private static string currentApplicationDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Maps each label's Name to the tutorial queue it starts. It is cleared and refilled on
        /// every reload.
        /// </summary>
        private Dictionary<string, clsHelpQueue> linkList = new Dictionary<string, clsHelpQueue>();

        public ucHelp()
        {
            InitializeComponent();
            initializeTutorialList();
        }

        /// <summary>
        /// An empty optionalPath selects "&lt;application folder&gt;\Config\Tutorials\". The folder
        /// is created if it is missing, so a new or empty folder yields an empty panel and an empty
        /// list.
        /// </summary>
        public List<string> initializeTutorialList(string optionalPath = "")
        {
            spTutorialList.Children.Clear();
            linkList.Clear();
            string targetPath = optionalPath == "" ? string.Format("{0}\\Config\\Tutorials\\", currentApplicationDirectory) : optionalPath;
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }
            DirectoryInfo tmpDir = new DirectoryInfo(targetPath);

            List<string> containedControls = new List<string>();

            foreach (FileInfo fileInfo in tmpDir.GetFiles())
            {
                // The comparison is exact and case-sensitive, so a file named "intro.TUT" is
                // skipped.
                if (fileInfo.Extension == ".tut")
                {
                    clsHelpQueue tmpHelpQueue = clsHelpQueue.initializeFromFile(fileInfo.FullName);
                    Label tmpLabel = new Label();
                    tmpLabel.Foreground = Brushes.LightSkyBlue;
                    string fileName = Path.GetFileNameWithoutExtension(fileInfo.FullName);
                    tmpLabel.Content = string.Format("{0} [{1}s]", tmpHelpQueue.name, tmpHelpQueue.getLengthOfTutorial());
                    // The key keeps only the letters, digits, marks and underscores that a control
                    // name allows, so "Quick Start.v2 (new)" becomes "lblHQuickStartv2new". Two
                    // files differing only in other characters get the same key, and Add then throws.
                    tmpLabel.Name = string.Format("lblH{0}", Regex.Replace(fileName, @"[^\p{L}\p{Nl}\p{Mn}\p{Mc}\p{Nd}_]", ""));
                    // This brush replaces the LightSkyBlue one set a few lines above.
                    tmpLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0066FF"));
                    linkList.Add(tmpLabel.Name, tmpHelpQueue);
                    tmpLabel.MouseDown += tmpLabel_MouseDown;
                    spTutorialList.Children.Add(tmpLabel);

                    containedControls.AddRange(tmpHelpQueue.getInvolvedControls());
                }
            }
            // Removes duplicates, so a control used by several tutorials appears once.
            return containedControls.Distinct().ToList();
        }

        private void tmpLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var tmpLabel = (Label)e.Source;

            // This is the linkList key that was assigned when the list was built.
            string name = tmpLabel.Name;
            onTutorialPlaybackRequested(linkList[name]);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            initializeTutorialList();
        }
    }
}

/*
 * Hosts the help panel and plays the tutorials it asks for: the constructor gives the panel this
 * window and subscribes PlayTutorial, which walks a clsHelpQueue's steps in the status line.
 */
namespace BelleLor
{
    using BelleLor.Classes.helpers;
    using System;
    using System.Threading.Tasks;
    using System.Windows;

    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.ucHelpPanel.tmpMainWindow = this;
            this.ucHelpPanel.onTutorialPlaybackRequested += this.PlayTutorial;
        }

        /// <summary>
        /// Shows each step's control and text in the status line for the step's seconds.
        /// </summary>
        private async void PlayTutorial(clsHelpQueue requestedHelpQueue)
        {
            foreach (clsHelpStep step in requestedHelpQueue.steps)
            {
                this.sbTutorialStep.Content = string.Format("{0}: {1}", step.ControlName, step.Text);
                // Awaiting keeps the UI thread free for the step's time and resumes on it
                // afterwards; for example, Seconds 2.5 shows the step for 2500 ms.
                await Task.Delay(TimeSpan.FromSeconds(step.Seconds));
            }
            // Clears the status line after the last step; an empty tutorial clears it at once.
            this.sbTutorialStep.Content = "";
        }
    }
}

/*
 * A WPF window that loads XML files, deserializes them and hands the results to the joinDesigner
 * control, and saves that control's configuration back to XML. load_Click reads each chosen file
 * as a SavePackage and passes the whole list to joinDesigner.Build. saveConfig_Click writes what
 * joinDesigner.SaveConfig returns to a chosen file. loadConfig_Click reads a SaveConfiguration and
 * passes it to joinDesigner.LoadConfig. Each handler catches any exception and shows its message
 * in an error box titled with the window's Title.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using netExtensionLib.Xml;
using System;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Circuit.Join
{
    /// <summary>
    /// Interaction logic for SubstationWin.xaml
    /// </summary>
    public partial class SubstationWin : Window
    {
        public SubstationWin()
        {
            InitializeComponent();
        }

        private void load_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Multiselect lets several package files be picked at once, and all of them go to
                // Build in a single call.
                OpenFileDialog openFileDialog = new OpenFileDialog { Multiselect = true };
                openFileDialog.DefaultExt = ".xml";
                openFileDialog.Filter = "XML file (.xml)|*.xml";
                // ShowDialog returns a nullable bool, so comparing with true skips both a cancel
                // (false) and null.
                if (openFileDialog.ShowDialog() == true)
                {
                    List<SavePackage> packages = new List<SavePackage>();
                    foreach (string file in openFileDialog.FileNames)
                    {
                        // If any file fails to deserialize, the exception jumps past Build, so no
                        // partial list reaches the designer.
                        packages.Add(file.FileDeserializeAs<SavePackage>());
                    }
                    joinDesigner.Build(packages);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void saveConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.DefaultExt = ".xml";
                dialog.Filter = "XML file (.xml)|*.xml";
                if (dialog.ShowDialog() == true)
                {
                    joinDesigner.SaveConfig().FileSerializeAs(dialog.FileName);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void loadConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.DefaultExt = ".xml";
                dialog.Filter = "XML file (.xml)|*.xml";
                if (dialog.ShowDialog() == true)
                {
                    // LoadConfig runs only after deserialization succeeds, so an unreadable file
                    // never reaches the designer.
                    SaveConfiguration config = dialog.FileName.FileDeserializeAs<SaveConfiguration>();
                    joinDesigner.LoadConfig(config);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Windows;
using JalvaRel.Server.DB;

namespace JalvaRel.Server.Diagnostic.Tools.Reports
{
    /// <summary>
    /// Sends a report file as an e-mail attachment through the mail server of the server
    /// variables (EmailHost, EmailPort, EmailSSL, EmailUser/EmailPass, from EmailSender). The
    /// file is released before the window closes, so the caller may delete it.
    /// </summary>
    public partial class EmailWindow : Window
    {
        private readonly string _fileName;

        public EmailWindow(string fileName)
        {
            InitializeComponent();
            _fileName = fileName;
            subjectBox.Text = Properties.Resources.EmailSubjectDefault;
            attachmentText.Text = Path.GetFileName(fileName);
        }

        internal static MailMessage CreateMessage(ServerVariables variables, string to, string subject, string fileName)
        {
            var message = new MailMessage(variables.EmailSender, to.Replace(';', ','), subject, string.Empty);
            message.Attachments.Add(new Attachment(fileName));
            return message;
        }

        private void send_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var variables = ServerVariables.Factory;
                using (var message = CreateMessage(variables, toBox.Text, subjectBox.Text, _fileName))
                using (var client = new SmtpClient(variables.EmailHost, variables.EmailPort) { EnableSsl = variables.EmailSSL })
                {
                    if (!string.IsNullOrEmpty(variables.EmailUser))
                        client.Credentials = new NetworkCredential(variables.EmailUser, variables.EmailPass);
                    client.Send(message);
                }
                DialogResult = true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

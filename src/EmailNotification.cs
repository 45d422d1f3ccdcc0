/*
 * Renders the program's HTML e-mails from Razor templates and sends them over SMTP. Each of the
 * three public senders fills an Email model from Settings and the caller's data, then renders its
 * own named template under RazorLock using one shared engine, and finally passes the HTML to
 * SendEmail. SendEmail checks the inputs, builds the MailMessage with an optional audio attachment
 * and sends it with server, port, SSL and login taken from Settings. Send failures are logged and
 * rethrown up through each sender to its caller.
 */
using Certes;
using Newtonsoft.Json;
using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using Trunking_Recorder.Database;
using static Trunking_Recorder.FileProcessing;
using static Trunking_Recorder.Notifications;
using static Trunking_Recorder.Settings;
using static Trunking_Recorder.WebServer;

namespace Trunking_Recorder
{
    public class EmailNotification
    {
        /// <summary>
        /// Template files are read from the EmailTemplates folder beside the running program, not
        /// from the working directory.
        /// </summary>
        private string EmailTemplateFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmailTemplates");
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the single engine created on the first render; every later render reuses it and
        /// its compiled templates.
        /// </summary>
        private static IRazorEngineService RazorService;
        private static readonly object RazorLock = new object();

        /// <summary>
        /// Returns false without sending when the recipient, message, subject or configured sender
        /// address is empty. Once sending starts it either returns true or logs and rethrows, so
        /// false always means a missing input and never a failed send. The attachment name is
        /// resolved relative to Settings.AudioOutputFolder.
        /// </summary>
        public async Task<bool> SendEmail(string emailMessage, string emailSubject, string toEmailAddress, string toEmailName, string attachfile, bool SendHTML)
        {
            if (toEmailAddress.Length == 0) 
            {
                log.Error(string.Format("To email address not set, email will not be sent"));
                return false;
            }

            if (emailMessage.Length == 0) 
            {
                log.Error(string.Format("Email message not set, email will not be sent"));
                return false;
            }

            if (emailSubject.Length == 0)
            {
                log.Error(string.Format("Email subject not set, email will not be sent"));
                return false;
            }

            if (Settings.SMTPFromEmailAddress.Length == 0)
            {
                log.Error(string.Format("From email address not set, email will not be sent"));
                return false;
            }

            using (var message = new MailMessage())
            {
                // The sender display name is fixed; only the address comes from Settings, and
                // names are encoded as UTF-8.
                MailAddress fromAddress = new MailAddress(Settings.SMTPFromEmailAddress, "Trunking Recorder", System.Text.Encoding.UTF8);
                MailAddress toAddress = new MailAddress(toEmailAddress, toEmailName, System.Text.Encoding.UTF8);

                message.To.Add(toAddress);
                message.From = fromAddress;
                message.Subject = emailSubject;

                // Without this flag the body is sent as plain text, and all three senders in this
                // class pass true.
                if (SendHTML == true) 
                {
                    message.IsBodyHtml = true;
                }

                message.Body = emailMessage;

                // Add attachment if file exits
                if (attachfile != null)
                {
                    // Get full file path
                    string absfile = System.IO.Path.Combine(Settings.AudioOutputFolder, attachfile);

                    // A missing attachment file is only logged, and the e-mail is still sent
                    // without it.
                    if (File.Exists(absfile) == true)
                    {
                        ContentType ct = new ContentType();
                        // The MIME type comes from the file extension through
                        // WebServer.GetMimeType, and the attachment keeps the audio file's own
                        // name.
                        ct.MediaType = Trunking_Recorder.WebServer.GetMimeType(System.IO.Path.GetExtension(absfile));
                        ct.Name = System.IO.Path.GetFileName(absfile);

                        message.Attachments.Add(new Attachment(absfile, ct));

                    } else
                    {
                        log.ErrorFormat("Email attachment file does not exists '{0}'", absfile);
                    }
                }

                using (var smtpClient = new SmtpClient())
                {
                    smtpClient.Host = Settings.SMTPServer;
                    smtpClient.Port = Settings.SMTPPort;
                    smtpClient.EnableSsl = Settings.SMTPUseSSL;
                    // Windows logon credentials are never sent; a username and password are set
                    // only when the server requires authentication.
                    smtpClient.UseDefaultCredentials = false;

                    if (Settings.SMTPRequiresAuth == true)
                    {
                        NetworkCredential SMTPCredential = new NetworkCredential(Settings.SMTPAuthUsername, Settings.SMTPAuthPassword);
                        smtpClient.Credentials = SMTPCredential;
                    }

                    // The send is awaited inside both using blocks, so the message and client are
                    // disposed only after it finishes.
                    try
                    {
                        await smtpClient.SendMailAsync(message);
                        return true;
                    }
                    catch (Exception EX)
                    {
                        log.Error(string.Format("Error sending email: {0}", Settings.GetAllMessages(EX)));
                        throw EX;
                    }
                }
            }
        }

        public async Task<bool> SendTestEmail()
        {
            string subject = "Trunking Recorder test email";
            Email EmailData = new Email();
            EmailData.FromAddress = Settings.SMTPFromEmailAddress;
            EmailData.PublicURL = Settings.WebServerPublicURL.Replace(@"\", "/").TrimEnd(new Char[] { '/'});
            EmailData.ServerID = Settings.ServerID;
            EmailData.HTTPServerPasswordEnabled = Settings.HTTPServerPasswordEnabled;
            EmailData.NoCallAlertMin = Settings.NoCallUnitrunkerAlertMin;

            string EmailTemplateFile = Path.Combine(EmailTemplateFolderPath, "TestEmail.cshtml");

            // One engine is made for all three templates and kept, so every compiled template
            // stays cached. The notifier and the no-call alert can send at once: the lock lets one
            // e-mail at a time make the engine and add, compile and run its template.
            string message;
            lock (RazorLock)
            {
                // The cache is keyed by template name and model type, so each of the three
                // templates is compiled only once per process.
                if (Engine.Razor.IsTemplateCached("EmailTestTemplate", typeof(Email)) == false)
                {
                    var config = new TemplateServiceConfiguration
                    {
                        Debug = false,
                        ReferenceResolver = new MyIReferenceResolver(),

                    };
                    // The first render to reach this line creates the engine from this config and
                    // stores it; later renders reuse the stored engine, and their config objects
                    // are not used.
                    Engine.Razor = RazorService ?? (RazorService = RazorEngineService.Create(config));
                    // The template file is read only when the template is not cached, so edits to it
                    // take effect after the process restarts.
                    Engine.Razor.AddTemplate("EmailTestTemplate", File.ReadAllText(EmailTemplateFile));
                    Engine.Razor.Compile("EmailTestTemplate", typeof(Email));
                }

                // Rendering stays inside the lock because it runs on the shared engine.
                message = Engine.Razor.Run("EmailTestTemplate", typeof(Email), EmailData);
            }

            try
            {
                // SendEmail's result tells whether the e-mail went out
                return await this.SendEmail(message, subject, Settings.SMTPAdminEmailAddress, "", null, true);
            }
            catch (Exception EX)
            {
                throw EX;
            }
        }

        public async Task<bool> SendCallNotifyEmail(Email EmailData)
        {
            // The subject joins the matched talkgroup labels with the call's start time, converted
            // to local time and formatted in the current culture's general date and long time
            // pattern.
            string subject = string.Format("{0} - {1}", EmailData.MatchedTalkgroupLabels, EmailData.Call.StartTime.ToLocalTime().ToString("G"));
            EmailData.FromAddress = Settings.SMTPFromEmailAddress;
            EmailData.PublicURL = Settings.WebServerPublicURL.Replace("\\", "/").TrimEnd(new Char[] { '/' });
            EmailData.ServerID = Settings.ServerID;
            EmailData.HTTPServerPasswordEnabled = Settings.HTTPServerPasswordEnabled;
            // The no-call threshold shown to templates comes from the Unitrunker setting here;
            // SendNoCallAlertEmail passes in its own value instead.
            EmailData.NoCallAlertMin = Settings.NoCallUnitrunkerAlertMin;

            string EmailTemplateFile = Path.Combine(EmailTemplateFolderPath, "CallNotification.cshtml");

            string message;
            lock (RazorLock)
            {
                if (Engine.Razor.IsTemplateCached("EmailCallNotifyTemplate", typeof(Email)) == false)
                {
                    var config = new TemplateServiceConfiguration
                    {
                        Debug = false,
                        ReferenceResolver = new MyIReferenceResolver(),

                    };
                    Engine.Razor = RazorService ?? (RazorService = RazorEngineService.Create(config));
                    Engine.Razor.AddTemplate("EmailCallNotifyTemplate", File.ReadAllText(EmailTemplateFile));
                    Engine.Razor.Compile("EmailCallNotifyTemplate", typeof(Email));
                }

                message = Engine.Razor.Run("EmailCallNotifyTemplate", typeof(Email), EmailData);
            }

            try
            {
                // The call's audio file is attached only when this notification asks for it;
                // Call.Filename is taken as a path relative to the audio output folder.
                if (EmailData.Notify.AttachCall == true)
                {
                    return await this.SendEmail(message, subject, EmailData.Notify.ToAddress, EmailData.Notify.ToAddressName, EmailData.Call.Filename, true);
                } 
                else
                {
                    return await this.SendEmail(message, subject, EmailData.Notify.ToAddress, EmailData.Notify.ToAddressName, null, true);
                }
            }
            catch (Exception EX)
            {
                throw EX;
            }
        }

        /// <summary>
        /// The same model is passed to all three templates. Notify, Call and the matched talkgroup
        /// fields are filled only by the caller of SendCallNotifyEmail, and App and Action only by
        /// SendNoCallAlertEmail, so templates must not rely on the others.
        /// </summary>
        public class Email
        {
            public string FromAddress { get; set; }
            public string PublicURL { get; set; }
            public string ServerID { get; set; }
            public int NoCallAlertMin { get; set; }
            public CallNotification Notify { get; set; }
            public RecordingDatabase Call { get; set; }
            public string MatchedTalkgroupIDs { get; set; }
            public string MatchedTalkgroupLabels { get; set; }
            public string MatchedTalkgroupLinks { get; set; }
            public bool HTTPServerPasswordEnabled { get; set; }
            public string App { get; set; }
            public string Action {get;set;}
        }

        /// <summary>
        /// Gives the template compiler the assemblies loaded in the current domain plus
        /// System.Runtime, loaded once by its full name.
        /// </summary>
        private class MyIReferenceResolver : RazorEngine.Compilation.ReferenceResolver.IReferenceResolver
        {
            private static readonly RazorEngine.Compilation.ReferenceResolver.IReferenceResolver _resolver = new RazorEngine.Compilation.ReferenceResolver.UseCurrentAssembliesReferenceResolver();
            private static readonly Assembly _systemRuntime = Assembly.Load("System.Runtime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");

            public IEnumerable<RazorEngine.Compilation.ReferenceResolver.CompilerReference> GetReferences(RazorEngine.Compilation.TypeContext context, IEnumerable<RazorEngine.Compilation.ReferenceResolver.CompilerReference> includeAssemblies = null)
            {
                // Any assemblies passed in by the caller are kept, and System.Runtime is added
                // after them before the default resolver builds the reference list.
                return _resolver.GetReferences(
                    context,
                    (includeAssemblies ?? Enumerable.Empty<RazorEngine.Compilation.ReferenceResolver.CompilerReference>())
                        .Concat(
                            new[] { RazorEngine.Compilation.ReferenceResolver.CompilerReference.From(_systemRuntime) }));
            }
        }

        /// <summary>
        /// Action is "recorded" when App matches "unitrunker" in any letter case, and "imported"
        /// with a matching subject otherwise. A false result from SendEmail, such as an unset admin
        /// address, is not returned; only exceptions reach the caller.
        /// </summary>
        public async Task SendNoCallAlertEmail(string App, int NoCallMin)
        {
            string subject = string.Format("No calls recorded - {0} - Trunking Recorder", TimeSynch.Now.ToLocalTime().ToString("G"));
            Email EmailData = new Email();

            EmailData.FromAddress = Settings.SMTPFromEmailAddress;
            EmailData.PublicURL = Settings.WebServerPublicURL.Replace("\\", "/").TrimEnd(new Char[] { '/' });
            EmailData.ServerID = Settings.ServerID;
            EmailData.HTTPServerPasswordEnabled = Settings.HTTPServerPasswordEnabled;
            EmailData.NoCallAlertMin = NoCallMin;
            EmailData.App = App;
            EmailData.Action = "recorded";

            if (App.ToLower() != "unitrunker")
            {
                EmailData.Action = "imported";
                subject = string.Format("No calls imported - {0} - Trunking Recorder", TimeSynch.Now.ToLocalTime().ToString("G"));
            }

            string EmailTemplateFile = Path.Combine(EmailTemplateFolderPath, "NoCalls.cshtml");

            string message;
            lock (RazorLock)
            {
                if (Engine.Razor.IsTemplateCached("NoCallTemplate", typeof(Email)) == false)
                {
                    var config = new TemplateServiceConfiguration
                    {
                        Debug = false,
                        ReferenceResolver = new MyIReferenceResolver(),

                    };
                    Engine.Razor = RazorService ?? (RazorService = RazorEngineService.Create(config));
                    Engine.Razor.AddTemplate("NoCallTemplate", File.ReadAllText(EmailTemplateFile));
                    Engine.Razor.Compile("NoCallTemplate", typeof(Email));
                }

                message = Engine.Razor.Run("NoCallTemplate", typeof(Email), EmailData);
            }
            try
            {
                await this.SendEmail(message, subject, Settings.SMTPAdminEmailAddress, "", null, true);
            }
            catch (Exception EX)
            {
                throw EX;
            }
        }
    }
}

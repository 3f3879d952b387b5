/*
 * Runs one pass of incoming-mail processing across every project. Start logs process memory around
 * ProcessMailForAllProjects. That method opens a trusted session from the service logon file and
 * builds one MailIntegrationParameters for the whole pass. For each project that supports email
 * posting, it runs each enabled integration through a MailboxProcessor, limited to
 * OnlyProcessMailbox when that is set, and then deletes the project's temp data directory. When
 * ParentThread is set, it is checked before each project and each integration, so a stopping
 * service thread ends the pass early. Errors are caught per integration, per project loop and per
 * session, so one failing mailbox does not stop the others.
 */
using System;
using System.IO;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqMailCheck
{
    public class IncomingMailMonitor
    {
        private TimeSpan serviceFrequency;

        public IncomingMailMonitor()
        {                        
            serviceFrequency = new TimeSpan(0, 2, 0);
        }

        ~IncomingMailMonitor()
        {            
        }

        /// <summary>
        /// When null, the pass runs to the end with no stop checks.
        /// </summary>
        public IMqServiceThread ParentThread
        {
            get;
            set;
        }

        public void Start()
        {
            try
            {
                int i = 1;
                System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess();
                // PrivateMemorySize64 is in bytes, and it is logged with the process id so passes
                // can be compared.
                long lng = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory-" + i + ":" + lng + "," + proc.Id);
                ProcessMailForAllProjects();
                lng = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory-" + i + " after all projects :" + lng + "," + proc.Id);                
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }
        }

        private void ProcessMailForAllProjects()
        {
            MqCensusSessionCore session = null;
            try
            {                
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessMailForAllProjects, Process all projects ");
                session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfoFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                // If the trusted session does not open, no project is processed, but the session
                // is still closed below.
                if (session.OpenTrustedSession(logonInfoFile.User, logonInfoFile.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
                {
                    var integrParams = GetGlobalMailIntegParams(session);
                    foreach (VNProject project in session.Projects)
                    {
                        // Check if the service thread needs to stop.
                        if (ParentThread != null && !ParentThread.Running)
                        {
                            break;
                        }

                        // Every project is opened before its email-posting feature is checked.
                        session.OpenProject(project.ID, false);
                        if (project.SupportsFeature(VNProject.ProjectFeature.EmailPosting))
                        {
                            ProcessIntegrationsForProject(project, session, integrParams);
                            // Runs after the project's integrations, and only for projects that
                            // support email posting.
                            DeleteTempAttachDir(project);
                        }
                    }
                }
                session.CloseSession();
				// Collecting, waiting for finalizers, then collecting again also reclaims objects
				// that were released by finalizers.
				if (session is IDisposable)
				{
					((IDisposable)session).Dispose();
					session = null;
				}
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception x)
            {                
                MqEventLog.LogError(x);
                // session is null if its constructor threw, so ?. avoids a second exception here.
                session?.CloseSession();
            }
        }

        /// <summary>
        /// Walks the collection's key array, and each integration runs in its own try, so a failing
        /// mailbox is logged and the loop moves on to the next key.
        /// </summary>
        public void ProcessIntegrationsForProject(VNProject project, MqCensusSessionCore session, MailIntegrationParameters integrParams)
        {
            try
            {
                MqMailIntegrationCollection integCollection = null;
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessIntegrationsForProject, Processing project: " + project.Name);

                MqMailIntegrationManager manager = new MqMailIntegrationManager(session, project);
                integCollection = manager.GetMailIntegrations();

                MqMailIntegration mailIntegration;

                System.Array projectIds = integCollection.Keys;
                MqEventLog.LogInformation("now at:integration starting:" + projectIds);

                for (int i = 0; i < projectIds.Length; i++)
                {
                    if (ParentThread != null && !ParentThread.Running)
                        break;

                    try
                    {
                        mailIntegration = (MqMailIntegration)integCollection.GetItem(Convert.ToInt32(projectIds.GetValue(i)));
                        if (mailIntegration.Enabled)
                        {
                            // An empty OnlyProcessMailbox processes every enabled integration.
                            // Otherwise only an exact, case-sensitive match on EMailAddress is
                            // processed.
                            if (string.IsNullOrEmpty(integrParams.OnlyProcessMailbox) || integrParams.OnlyProcessMailbox == mailIntegration.EMailAddress)
                            {
                                MailboxProcessor mailboxProcessor = new MailboxProcessor(mailIntegration, project, integrParams);
                                MqEventLog.LogInformation("now at:mailbox starting");
                                mailboxProcessor.ProcessIncoming();
                            }
                        }
                        else
                        {
                            MqEventLog.LogInformation("Integration for email " + mailIntegration.EMailAddress + " is not enabled");
                        }
                    }
                    catch (Exception x)
                    {
                        MqEventLog.LogError(x);
                    }
                }
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }            
        }

        /// <summary>
        /// Deletes the directory recursively. Errors such as locked files are logged and do not
        /// stop the pass.
        /// </summary>
        private void DeleteTempAttachDir(VNProject project)
        {
            try
            {
                string dataFilesTempLocation = project.DataFilesTempLocation;
                if (Directory.Exists(dataFilesTempLocation))
                {
                    Directory.Delete(dataFilesTempLocation, true);
                }
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }
        }

        private MailIntegrationParameters GetGlobalMailIntegParams(MqCensusSessionCore session)
        {
            MailIntegrationParameters integParams = new MailIntegrationParameters();

            int bundleSize = 0;
            if (bundleSize > 0)
            {
                integParams.BundleSize = bundleSize;
            }

            // UseTidyDLL is true only when the setting converts to 1. A missing setting becomes 0
            // and gives false.
            if (MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.IntegrationTidyCleaningLibrary)) == 1)
            {
                integParams.UseTidyDLL = true;
            }
            else
            {
                integParams.UseTidyDLL = false;
            }
            return integParams;
        }

        /// <summary>
        /// Finds the integration by OnlyProcessMailbox and does not check Enabled. When no
        /// integration matches, nothing happens.
        /// </summary>
        public void QueryEmails(VNProject project, MailIntegrationParameters integrParams, string fromUID, string toUID)
        {
            try
            {
                MqMailIntegrationManager manager = new MqMailIntegrationManager(project.Session, project);
                MqMailIntegration mailIntegration = manager.GetMailIntegration(integrParams.OnlyProcessMailbox);
                if (mailIntegration != null)
                {
                    MailboxProcessor mailboxProcessor = new MailboxProcessor(mailIntegration, project, integrParams);
                    mailboxProcessor.QueryEmails(fromUID, toUID);
                }
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }
        }
    }
}

/*
 * Ties a hosted site's lifecycle to Urchin log analysis by sending plugin events to an
 * UrchinBackendServer. Provision creates an Urchin organization that reads the site's IIS log
 * folder and then registers each subdomain's logs. Destroy removes the organization and then the
 * subdomain logs. Start and Stop add and remove the site's Urchin user. Org name, credentials,
 * home directory, log type and subdomain indexes come from the site data and from properties
 * imported from the web, directory and config plugins. Export and Import copy the site's report
 * folder to and from a data folder, and read-only service methods expose the user, password and
 * console address.
 */
namespace Minonex.Services.Urchin.backend.PE 
{
    using System;
    using System.Data;
    using System.IO;
    using System.Collections;
    using System.Net.Sockets;
	using System.Threading;
	using Microsoft.Win32;
	using System.Runtime.Remoting;
	using Minonex.WVH.ServiceBackendPlugin;
	using Minonex.WVH.ServicePlugin;
	using Minonex.WVH;
    using Minonex.Lib;
    using Minonex.Lib.WVH;
    using Minonex.Lib.ProcessExec;
    using Minonex.Lib.Backend;
    using Minonex.Remoting.Urchin;
	/// <summary>
	/// One instance serves one site. The SiteData passed to the constructor is kept, and its admin
	/// user, contact name and name feed every Urchin call.
	/// </summary>
	public class UrchinVirtualServiceComponent : Minonex.WVH.ServiceBackendPlugin.VirtualServiceComponent
	{
        string server;
        Minonex.WVH.SiteData site;
        /// <summary>
        /// Used only by Export and Import, for recursive directory copies.
        /// </summary>
        private MinonexBackendLib.MinonexServiceBackend mBackendLib;
        /// <summary>
        /// Created in the constructor, and the target of every Urchin call this component makes.
        /// </summary>
        private UrchinBackendServer mRemoteObject;
        public UrchinSvcConfig config;

		public UrchinVirtualServiceComponent( VirtualServiceComponentData vscData, IVirtualService vs, SiteData site)
			: base( vscData, vs, site )
		{
            this.site = site;
            server = Data.ServerName;
            mRemoteObject = new UrchinBackendServer();
            mBackendLib = new MinonexBackendLib.MinonexServiceBackend();          
        }
		
        /// <summary>
        /// Returns the message ID unchanged, so ActionLog receives the raw IDs. The new modifier
        /// hides any inherited member with the same name.
        /// </summary>
        public new static string _(string str)
        {
            return str;
        }

		/// <summary>
		/// Builds the Urchin login name. If the admin name or site name is null, it returns an
		/// empty string. Outside appliance mode, the part of AdminUserName before the first '@' is
		/// joined to the OUID, so "admin@shop" with OUID 42 becomes "admin@42". That branch expects
		/// an '@'; without one, IndexOf returns -1 and Substring throws.
		/// </summary>
		private string GetUser()
		{
            if ((site.AdminUserName == null) || (site.Name == null))
            {
                return "";
            }
            String user;
            if (Minonex.WVH.Constants.APPLIANCE_MODE)
                user = site.AdminUserName;
            else
                user = String.Concat(site.AdminUserName.Substring(0, site.AdminUserName.IndexOf('@')), '@', Data.OUID.ID.ToString());
            return user;
		}

		/// <summary>
		/// Returns the password of the main admin for the site's OUID, fetched through the imported
		/// GetMainAdminData delegate. It uses the same null guard as GetUser, so the two return
		/// empty strings together.
		/// </summary>
		private string GetPassword()
		{
            if ((site.AdminUserName == null) || (site.Name == null))
            {
                return "";
            }
            Minonex.WVH.UserData admin = this.GetMainAdminData.Invoke(site.OUID);            
			return admin.Password;
		}

        /// <summary>
        /// Handler for after an SWVH_PLUGIN.W3SVC.SubDomain.Added event.
        /// </summary>
        /// <param name="sdIndex">The IIS index of the SubDomain that was just
        /// added.</param>
        [Import("AddedSubDomain", PluginType.W3SVC, "w3svc")]
        private void AddedSubDomain( int sdIndex )
        {
            // Passes the same org name, credentials, contact name, home directory and log type
            // that Provision uses, so a subdomain added later is registered like one that existed
            // at provisioning.
            mRemoteObject.AddSubDomainLogs(sdIndex, Data.SiteName, GetUser(), GetPassword(), site.ContactName, HomeDirectory.Invoke(), LogType.Invoke().ToString());
        }

        /// <summary>
        /// Handler for after an SWVH_PLUGIN.W3SVC.SubDomain.Deleted event.
        /// </summary>
        /// <param name="sdIndex">The IIS index of the SubDomain that was just
        /// deleted.</param>
        [Import("DeletedSubDomain", PluginType.W3SVC, "w3svc")]
        private void DeletedSubDomain( int sdIndex )
        {
            mRemoteObject.DeleteSubDomainLogs(sdIndex, Data.SiteName, HomeDirectory.Invoke());
        }

        /// <summary>Updates the log file location of the site and of
		/// its subdomains.</summary>
		/// <param name="sdIndex">The IIS index of the site.</param>
		/// <param name="updateTask">Whether the scheduled task is updated too.</param>
		[Import( "UpdateLogFileName", PluginType.W3SVC, "w3svc" )]
        private void UpdateLogFileName( int sdIndex, bool updateTask )
		{
            // The site's own log folder is the IIS log root plus "W3SVC" and the site index. With
            // a root of C:\logs and index 3, this gives C:\logs\W3SVC3.
            string logFile = IISLogDir.Invoke() + @"\W3SVC" + IISIndex.Invoke().ToString();            
            // This site-level update is outside any try block, so its failure stops the method
            // before any subdomain is touched.
            mRemoteObject.UpdateLogFileName(sdIndex, Data.SiteName, logFile, LogType.Invoke().ToString(), updateTask);
            ArrayList subDomains = GetSubDomainsList();
            for (int i = 0; i < subDomains.Count; i++)
            {
                // Parsing runs before the try block. A non-numeric entry therefore ends the method
                // with a FormatException, while a failed remote update for one subdomain is only
                // logged and the loop continues.
                int indx = Convert.ToInt32(subDomains[i].ToString());
                try
                {
                    logFile = IISLogDir.Invoke() + @"\W3SVC" + indx.ToString();                    
                    // Subdomains are identified by their own IIS index alone; no org name is
                    // passed.
                    mRemoteObject.UpdateLogFileName(indx, null, logFile, LogType.Invoke().ToString(), updateTask);
                }
                catch (System.Threading.ThreadAbortException)
                {
                    ActionLog.Err(_("MSGID_WVH_1EAFB4B6"), new string[] { Data.SiteName });
                }
                catch (Exception)
                {
                    ActionLog.Err(_("MSGID_WVH_1EAFB4B6"), new string[] { Data.SiteName });
                }                
            }
		}

        /// <summary>method to get list of subdomains from the property</summary>
        private ArrayList GetSubDomainsList()
        {
            ArrayList sdList = new ArrayList();
            string subDomainList = SubDomainList.Invoke();
            if (subDomainList != "")
            {
                try
                {
                    string[] subDomainArray = subDomainList.Split(',');
                    for (int i = 0; i < subDomainArray.Length; i++)
                    {
                        sdList.Add(subDomainArray[i]);
                    }                    
                }
                catch (Exception e)
                {                    
                    throw new Exception(e.Message);
                }
            }
            return sdList;
        }

        [ExecutionTimeout(ExecutionTimeoutType.Provision)]
        override public void Provision()
		{
            ActionLog.Info(_("MSGID_URCHIN4_1888D6E"), new string[] { site.Name });
            string orgName = Data.SiteName;
            string logDir = null;
            //first check if we have LogType, logdir and IISIndex
            if (IISLogDir == null)
            {
                throw new Exception("IIS LogDirectory for " + orgName + " not exported");
            }
            if (LogType == null)
            {
                throw new Exception("IIS LogType for " + orgName + " not exported");
            }
            if (IISIndex == null)
            {
                throw new Exception(String.Format(_("MSGID_URCHIN4_C0A3649"), orgName));
            }
            //build log directory
            try
            {
                // Same path rule as UpdateLogFileName: log root, then "W3SVC", then the site
                // index.
                logDir = IISLogDir.Invoke() + @"\W3SVC" + IISIndex.Invoke().ToString();              
            }
            catch (System.Threading.ThreadAbortException t)
            {
                ActionLog.Err(_("MSGID_URCHIN4_1AC86594"), new string[] { site.Name });
                throw new Exception(t.Message);
            }
            catch (Exception e)
            {
                ActionLog.Err(_("MSGID_URCHIN4_202B3849"), new string[] { site.Name });                
                throw new Exception(String.Format(_("MSGID_URCHIN4_1147510A"), orgName, e.Message));
            }
            try
            {
                UrchinError er = mRemoteObject.AddOrganization(orgName, logDir, HomeDirectory.Invoke(), GetUser(), GetPassword(), site.ContactName, LogType.Invoke().ToString());
                // A non-zero ErrorCode is turned into an exception. The catch below then logs it
                // and wraps it again in an UrchinProvisionException that names the org and server.
                if (er.ErrorCode != 0)
                {
                    throw new UrchinProvisionException(orgName, Data.ServerName, new Exception(er.ErrorMessage));
                }
            }
            catch (System.Threading.ThreadAbortException t)
            {
                ActionLog.Err(_("MSGID_URCHIN4_23AAAFBF"), new string[] { site.Name });
                throw new UrchinProvisionException(orgName, Data.ServerName, t);
            }
            catch (Exception e)
            {
                ActionLog.Err(_("MSGID_URCHIN4_23AAAFBF"), new string[] { site.Name });
                throw new UrchinProvisionException(orgName, Data.ServerName, e);
            }
            //take care of subdomains
            ArrayList subDomains = GetSubDomainsList();
            // Subdomain registration runs only after the organization has been added. Each failure
            // is logged and skipped, so one bad subdomain does not undo or stop the provision.
            for (int i = 0; i < subDomains.Count; i++)
            {
                int indx = Convert.ToInt32(subDomains[i].ToString());
                try
                {
                    mRemoteObject.AddSubDomainLogs(indx, Data.SiteName, GetUser(), GetPassword(), site.ContactName, HomeDirectory.Invoke(), LogType.Invoke().ToString());
                }
                catch (System.Threading.ThreadAbortException)
                {
                    ActionLog.Err(_("MSGID_URCHIN4_1EAFB4B6"), new string[] { Data.SiteName });
                }
                catch (Exception)
                {
                    ActionLog.Err(_("MSGID_URCHIN4_1EAFB4B6"), new string[] { Data.SiteName });
                }
            }
		}

        [ExecutionTimeout(ExecutionTimeoutType.Destroy)]
        override public void Destroy()
        {
            ActionLog.Info(_("MSGID_WVH_16E11671"), new string[] { site.Name });
            UrchinError er = mRemoteObject.DeleteOrganization(Data.SiteName, GetUser(), HomeDirectory.Invoke());
            if (er.ErrorCode != 0)
            {
                ActionLog.Info(_("MSGID_WVH_23C8F45A"), new string[] { site.Name });
                throw new Exception(er.ErrorMessage);
            }

            //delete the sub domains
            ArrayList subDomains = GetSubDomainsList();
            // Subdomain deletions are best effort: a failure is logged as a warning and the next
            // index is tried.
            for (int i = 0; i < subDomains.Count; i++)
            {
                int indx = Convert.ToInt32(subDomains[i].ToString());
                try
                {
                    mRemoteObject.DeleteSubDomainLogs(indx, Data.SiteName, HomeDirectory.Invoke());
                }
                catch (System.Threading.ThreadAbortException)
                {
                    ActionLog.Warn(_("MSGID_URCHIN4_21FBF328"), new string[] { Data.SiteName });
                }
                catch (Exception)
                {
                    ActionLog.Warn(_("MSGID_URCHIN4_21FBF328"), new string[] { Data.SiteName });
                }
            }                  

        }

		override public void Stop()
		{
            try
            {
                UrchinError er = mRemoteObject.DeleteUser(Data.SiteName, GetUser());
                if (er.ErrorCode != 0)
                    throw new Exception(er.ErrorMessage);
            }
            catch (Exception excp)
            {
                throw excp;
            }
            
		}

		override public void Start()
		{
            try
            {
                UrchinError er = mRemoteObject.AddUser(Data.SiteName, GetUser(), GetPassword(), site.ContactName);
                if (er.ErrorCode != 0)
                    throw new Exception(er.ErrorMessage);
            }
            catch (Exception excp)
            {
                throw excp;
            }
		}

		override public void ChangeMainAdminPassword( string username, string newPassword )
		{
            try
            {
                ActionLog.Info(_("MSGID_WVH_C6C7772"), new string[0]);
                UrchinError er = mRemoteObject.SetPassword(site.Name, GetUser(), newPassword);
                if (er.ErrorCode != 0)
                    throw new Exception(er.ErrorMessage);
            }
            catch (Exception excp)
            {
                throw excp;
            }
		}

		override public void Export( string datafolderpath )
		{
            if (Directory.Exists(UrchinReportFilePath))
            {
                try
                {
                    string exportpath = String.Format("{0}\\{1}", datafolderpath, site.Name);
                    ActionLog.Info(_("MSGID_WVH_15052E8C"), new string[2] { UrchinReportFilePath, exportpath});
                    mBackendLib.RecursiveDirectoryCopy
                        (UrchinReportFilePath, 
                        exportpath, null);                    
                }
                catch (Exception e)
                {
                    ActionLog.Warn(_("MSGID_WVH_2E4D6877"), new string[] { e.Message });
                }
            }            
			return;
		}

		override public void Import( string datafolderpath )
		{
            string importpath = String.Format("{0}\\{1}", datafolderpath, site.Name);
            if (Directory.Exists(importpath))
            {
                try
                {
                    ActionLog.Info(_("MSGID_WVH_19281879"), new string[2] { importpath, UrchinReportFilePath});
                    mBackendLib.RecursiveDirectoryCopy
                        (importpath,
                        UrchinReportFilePath, null);
                }
                catch (Exception e)
                {
                    ActionLog.Warn(_("MSGID_WVH_1E0C4241"), new string[] { e.Message });
                }
            }
            return;
		}
        
        [SvcMethod(UpdateMode.Read)]
        public EDictionary GetUrchinUser()
        {
            Hashtable dict = new Hashtable();
            dict.Add("user", GetUser());

            return (EDictionary)dict;
        }

        [SvcMethod(UpdateMode.Read)]
        public EDictionary GetUrchinPassword()
        {
            Hashtable dict = new Hashtable();
            dict.Add("user", GetPassword());

            return (EDictionary)dict;
        }

        [SvcMethod(UpdateMode.Read)]
        public EDictionary GetUrchinUrl()
        {
            string urchinurl;
            int urchinport;
            try
            {
                urchinport = mRemoteObject.GetUrchinPort();
            }
            catch (Exception)
            {
                urchinport = -1;
            }
            if (urchinport > 0)
            {
                urchinurl = site.Name + ":" + urchinport.ToString();
            }
            else
            {
                urchinurl = site.Name + ":9999";
            }
            Hashtable dict = new Hashtable();
            dict.Add("url", urchinurl);

            return (EDictionary)dict;
        }

        public static string GetUrchinPath()
        {
            RegistryKey rkey = Registry.LocalMachine;
            try
            {
                RegistryKey urchinKey = rkey.OpenSubKey(@"Software\Urchin\Urchin4", true);
                return (string)urchinKey.GetValue("UrchinPath");
            }
            catch
            {
                rkey.Close();
                return "";
            }
        }

        private string UrchinReportFilePath
        {
            get
            {
                return String.Format("{0}\\data\\reports\\{1}", UrchinVirtualServiceComponent.GetUrchinPath(), site.Name);
            }
        }

        /// <summary>
        /// Delegate that looks up the main admin user for an OUID, used by GetPassword.
        /// </summary>
        [Import("GetMainAdminData", PluginType.ConfigManager, "ConfigManager")]
        private ConfigGetMainAdminData GetMainAdminData;

        /// <summary>Used to read home directory for site</summary>
        [Import("homedir", PluginType.Directory)]
        StringProperty HomeDirectory;

        /// <summary>Used to read IIS LogDirectory for site</summary>
        [Import("IISLogDir", "w3svc")]
        StringProperty IISLogDir;

        /// <summary>Used to read IIS Index for the site</summary>
        [Import("Index", PluginType.W3SVC, "w3svc")]
        IntProperty IISIndex;

        /// <summary>Used to read IIS LogType for site</summary>
        [Import("LogType", "w3svc")]        
        StringProperty LogType;

        /// <summary>Used to read subdomains list</summary>
        [Import("SubDomainList", "w3svc")]
        StringProperty SubDomainList;
    }
    /// <summary>
    /// Per-server instance that does nothing in any lifecycle call. All Urchin work happens in the
    /// per-site component above.
    /// </summary>
    public class UrchinServiceComponentInstance : ServiceComponentInstance
	{
		public UrchinServiceComponentInstance( ServiceComponentInstanceData data ) : base( data )
		{}

		override public void Stop()
		{}

		override public void Start()
		{}

		override public void Refresh()
		{}

		public void Update( VirtualServiceComponentData data )
		{}
	}

}

/*
 * Declares the remoting contract for managing Urchin on another machine: reading its port, adding
 * or removing organizations, per-subdomain log sources and users, and changing a user's password.
 * Each management call returns an UrchinError that describes its outcome instead of a bare status
 * value.
 */
namespace Minonex.Remoting.Urchin
{
    using Minonex.Lib;

    using Microsoft.Win32;

    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Data.OleDb;
    using MinonexBackendLib;
    using System.Net.Sockets;
    using Minonex.Lib.Backend;


    public interface UrchinRemoteInterface
    {
        int GetUrchinPort();

        UrchinError AddOrganization(string OrgName, string LogDirectory, string HomeDirectory, string UserName, string password, string FullName, string LogType);

        UrchinError DeleteOrganization(string OrgName, string UserName,string homeDirectory);

        UrchinError AddSubDomainLogs(int sdIndex, string OrgName, string UserName, string PassWord, string FullName, string homeDirectory, string LogType);

        UrchinError DeleteSubDomainLogs(int sdIndex, string OrgName, string homeDirectory);

        UrchinError AddUser(string OrgName, string UserName, string password, string FullName);

        UrchinError DeleteUser(string OrgName, string UserName);

        UrchinError SetPassword(string OrgName, string UserName, string newPassword);
    }
}

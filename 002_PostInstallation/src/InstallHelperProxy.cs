/*
 * Creates a COM object late-bound from a ProgID and reads its members through reflection to get
 * the administrators group name and a domain list, and to create a user. The type and instance sit
 * in static fields shared by every proxy, so one proxy must be constructed before any method runs.
 */
using System;
using System.Reflection;

namespace PostInstallation
{
    public class InstallHelperProxy
    {
        static private System.Type COMType = null;
        static private object COMObj = null;

        public InstallHelperProxy()
        {
            // CreateObject throws if no class has the ProgID.
            if (COMType == null)
                COMType = Microsoft.VisualBasic.Interaction.CreateObject("PellaLor.SfInstallH", "").GetType();

            // The object CreateObject returned is dropped; a second instance of its type is made
            // and kept.
            if (COMObj == null)
                COMObj = System.Activator.CreateInstance(COMType);
           
        }

        public string GetAdministratorsGroupName()
        {
           return COMType.InvokeMember("AdministratorsGroupName",
              BindingFlags.GetProperty, null,
              COMObj, new object[] {}
              )
             as string;
        }

        public string[] GetDomainList()
        {
            return COMType.InvokeMember("GetDomainList",
                BindingFlags.GetProperty, null,
                COMObj, new object[] { }
                )
              as string[];
        }

        public string CreateUser(string username, string password, string domain)
        {
            // A result that is not a string comes back as null.
            return COMType.InvokeMember("CreateUser",
                BindingFlags.GetProperty, null,
                COMObj, new object[] {username, password, domain}
                )
              as string;
        }
    }
}

// Stand-in for the data protection part of Microsoft.Owin.Security, which the NuGet registry here does not serve.
using Owin;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    public static class AppBuilderExtensions
    {
        public static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            object provider;
            app.Properties.TryGetValue("security.DataProtectionProvider", out provider);
            return provider as IDataProtectionProvider;
        }
    }

    // Protects for the current user, with the application's name and the purposes as entropy.
    public class DpapiDataProtectionProvider : IDataProtectionProvider, IDataProtector
    {
        private readonly string m_Name;

        public DpapiDataProtectionProvider(string appName)
        {
            m_Name = appName;
        }

        public IDataProtector Create(params string[] purposes) => new DpapiDataProtectionProvider(m_Name + "." + string.Join(".", purposes));

        public byte[] Protect(byte[] userData) => ProtectedData.Protect(userData, Encoding.UTF8.GetBytes(m_Name), DataProtectionScope.CurrentUser);

        public byte[] Unprotect(byte[] protectedData) => ProtectedData.Unprotect(protectedData, Encoding.UTF8.GetBytes(m_Name), DataProtectionScope.CurrentUser);
    }
}

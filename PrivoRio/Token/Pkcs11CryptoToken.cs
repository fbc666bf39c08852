using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace PrivoRio.Token
{
    /// <summary>
    /// The USB token, reached through its PKCS#11 library.
    /// </summary>
    public class Pkcs11CryptoToken
    {
        private static readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        private readonly string libraryPath;

        /// <param name="libraryPath">The token's PKCS#11 library; null takes the PKCS11_LIBRARY setting.</param>
        public Pkcs11CryptoToken(string libraryPath)
        {
            this.libraryPath = libraryPath ?? ConfigurationManager.AppSettings["PKCS11_LIBRARY"];
        }

        private IPkcs11Library Load()
        {
            return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
        }

        /// <summary>
        /// The slots whose token is initialized; a fresh token has no session to open.
        /// </summary>
        private static IEnumerable<ISlot> InitializedTokens(IPkcs11Library library)
        {
            return library.GetSlotList(SlotsType.WithTokenPresent).Where(slot => slot.GetTokenInfo().TokenFlags.TokenInitialized);
        }

        /// <summary>
        /// The number of slots with a token present.
        /// </summary>
        public int CheckToken()
        {
            using (IPkcs11Library library = Load())
            {
                return library.GetSlotList(SlotsType.WithTokenPresent).Count;
            }
        }

        /// <summary>
        /// The certificate objects on the tokens present.
        /// </summary>
        public List<X509Certificate2> GetCertificates()
        {
            List<X509Certificate2> certificates = new List<X509Certificate2>();
            using (IPkcs11Library library = Load())
            {
                foreach (ISlot slot in InitializedTokens(library))
                {
                    using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        List<IObjectAttribute> template = new List<IObjectAttribute> { factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
                        foreach (IObjectHandle handle in session.FindAllObjects(template))
                        {
                            byte[] value = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();
                            certificates.Add(new X509Certificate2(value));
                        }
                    }
                }
            }
            return certificates;
        }

        /// <summary>
        /// Logs the tokens out, so the next use of a key asks for the PIN again.
        /// </summary>
        public void Logout()
        {
            using (IPkcs11Library library = Load())
            {
                foreach (ISlot slot in InitializedTokens(library))
                {
                    using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        try
                        {
                            session.Logout();
                        }
                        catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_NOT_LOGGED_IN)
                        {
                        }
                    }
                }
            }
        }
    }
}

/*
 * Stores the sign-in token and the user email as two generic entries in the Windows Credential
 * Manager, reading, writing and deleting them through the advapi32 Cred functions. Each value is
 * written as its UTF-16 bytes into an unmanaged blob and decoded back the same way, so strings
 * round-trip unchanged. Reads and deletes swallow errors and return null or complete quietly,
 * while saves wrap any failure in InvalidOperationException. Every method works synchronously and
 * returns an already completed task.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace Quavimex.Services
{
    public class CredentialService : ICredentialService
    {
        /// <summary>
        /// Target names that key the two entries; values saved under other names are not found.
        /// </summary>
        private const string TargetName = "Quavimex_AuthToken";
        private const string EmailTargetName = "Quavimex_UserEmail";

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredRead(string targetName, CredentialType type, int reservedFlag, out nint credential);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWrite(ref CREDENTIAL credential, [In] int flags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredDelete(string targetName, CredentialType type, int flags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree(nint credential);

        public Task<string?> GetTokenAsync()
        {
            try
            {
                // A false return, such as when no entry exists, yields null rather than an error.
                if (!CredRead(TargetName, CredentialType.Generic, 0, out var credPtr))
                    return Task.FromResult<string?>(null);

                try
                {
                    // The buffer from CredRead is owned by Windows and freed with CredFree in the
                    // finally, after the blob has been copied into managed memory.
                    var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                    var passwordBytes = new byte[cred.CredentialBlobSize];
                    Marshal.Copy(cred.CredentialBlob, passwordBytes, 0, (int)cred.CredentialBlobSize);
                    // The blob holds UTF-16 bytes with no terminator, so the byte size sets the
                    // length: 4 bytes decode to 2 chars, for example "ab".
                    var token = Encoding.Unicode.GetString(passwordBytes);
                    return Task.FromResult<string?>(token);
                }
                finally
                {
                    CredFree(credPtr);
                }
            }
            catch
            {
                return Task.FromResult<string?>(null);
            }
        }

        public Task SaveTokenAsync(string token)
        {
            try
            {
                // Encoding.Unicode gives 2 bytes per UTF-16 unit, matching the decode in
                // GetTokenAsync.
                var passwordBytes = Encoding.Unicode.GetBytes(token);
                // Writing to a target name that already exists replaces that credential, so saving
                // again overwrites the previous token.
                var credential = new CREDENTIAL
                {
                    Type = CredentialType.Generic,
                    TargetName = TargetName,
                    CredentialBlob = Marshal.AllocHGlobal(passwordBytes.Length),
                    CredentialBlobSize = (uint)passwordBytes.Length,
                    Persist = CredentialPersist.LocalMachine,
                    AttributeCount = 0,
                    Attributes = IntPtr.Zero,
                    Comment = null,
                    TargetAlias = null,
                    UserName = "QuavimexUser"
                };

                try
                {
                    // The buffer allocated above is freed in the finally once CredWrite has
                    // returned, whether it succeeded or threw.
                    Marshal.Copy(passwordBytes, 0, credential.CredentialBlob, passwordBytes.Length);

                    if (!CredWrite(ref credential, 0))
                        throw new InvalidOperationException("Failed to save credential");
                }
                finally
                {
                    Marshal.FreeHGlobal(credential.CredentialBlob);
                }

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // The inner exception keeps the original failure, including the "Failed to save
                // credential" one thrown above.
                throw new InvalidOperationException("Failed to save token", ex);
            }
        }

        public Task DeleteTokenAsync()
        {
            try
            {
                // The boolean result is discarded, so deleting a missing entry completes normally.
                CredDelete(TargetName, CredentialType.Generic, 0);
            }
            catch
            {
                // Ignore errors if credential doesn't exist
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Same read path as GetTokenAsync, keyed by EmailTargetName.
        /// </summary>
        public Task<string?> GetUserEmailAsync()
        {
            try
            {
                if (!CredRead(EmailTargetName, CredentialType.Generic, 0, out var credPtr))
                    return Task.FromResult<string?>(null);

                try
                {
                    var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                    var emailBytes = new byte[cred.CredentialBlobSize];
                    Marshal.Copy(cred.CredentialBlob, emailBytes, 0, (int)cred.CredentialBlobSize);
                    var email = Encoding.Unicode.GetString(emailBytes);
                    return Task.FromResult<string?>(email);
                }
                finally
                {
                    CredFree(credPtr);
                }
            }
            catch
            {
                return Task.FromResult<string?>(null);
            }
        }

        /// <summary>
        /// Same write path as SaveTokenAsync, keyed by EmailTargetName, and overwrites any saved
        /// email.
        /// </summary>
        public Task SaveUserEmailAsync(string email)
        {
            try
            {
                var emailBytes = Encoding.Unicode.GetBytes(email);
                var credential = new CREDENTIAL
                {
                    Type = CredentialType.Generic,
                    TargetName = EmailTargetName,
                    CredentialBlob = Marshal.AllocHGlobal(emailBytes.Length),
                    CredentialBlobSize = (uint)emailBytes.Length,
                    Persist = CredentialPersist.LocalMachine,
                    AttributeCount = 0,
                    Attributes = IntPtr.Zero,
                    Comment = null,
                    TargetAlias = null,
                    UserName = "QuavimexUser"
                };

                try
                {
                    Marshal.Copy(emailBytes, 0, credential.CredentialBlob, emailBytes.Length);

                    if (!CredWrite(ref credential, 0))
                        throw new InvalidOperationException("Failed to save user email");
                }
                finally
                {
                    Marshal.FreeHGlobal(credential.CredentialBlob);
                }

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to save user email", ex);
            }
        }

        public Task DeleteUserEmailAsync()
        {
            try
            {
                CredDelete(EmailTargetName, CredentialType.Generic, 0);
            }
            catch
            {
                // Ignore errors if credential doesn't exist
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Managed mirror of the Win32 CREDENTIALW record; field order and types must match it,
        /// with strings marshalled as UTF-16 pointers and LastWritten holding the 64-bit FILETIME.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public int Flags;
            public CredentialType Type;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string TargetName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? Comment;
            public long LastWritten;
            public uint CredentialBlobSize;
            public nint CredentialBlob;
            public CredentialPersist Persist;
            public uint AttributeCount;
            public nint Attributes;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? TargetAlias;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? UserName;
        }

        /// <summary>
        /// Values match the Win32 credential type constants; only Generic is used here.
        /// </summary>
        private enum CredentialType
        {
            Generic = 1,
            DomainPassword = 2,
            DomainCertificate = 3,
            DomainVisiblePassword = 4,
            GenericCertificate = 5,
            DomainExtended = 6,
            Maximum = 7,
            MaximumEx = Maximum + 1000
        }

        /// <summary>
        /// Values match the Win32 persistence constants; both saves use LocalMachine, which keeps
        /// entries for this user on this computer across logon sessions.
        /// </summary>
        private enum CredentialPersist : uint
        {
            Session = 1,
            LocalMachine = 2,
            Enterprise = 3
        }
    }
}

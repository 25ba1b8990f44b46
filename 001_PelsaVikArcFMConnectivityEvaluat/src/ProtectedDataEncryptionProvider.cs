/*
 * Akavache encryption provider built on Windows DPAPI. Each block is protected or unprotected with
 * no extra entropy under CurrentUser scope and returned as a single-value observable, so only the
 * same Windows user can decrypt.
 */
using System;
using System.Security.Cryptography;

namespace PelsaVik.ArcFMConnectivityEvaluator
{
	//this class is for encrypting data using the current user credentials
    public class ProtectedDataEncryptionProvider : Akavache.IEncryptionProvider
    {
        public IObservable<byte[]> EncryptBlock(byte[] block)
        {
	        return System.Reactive.Linq.Observable.Return(ProtectedData.Protect(block, null, DataProtectionScope.CurrentUser));
        }

        public IObservable<byte[]> DecryptBlock(byte[] block)
        {
	        return System.Reactive.Linq.Observable.Return(ProtectedData.Unprotect(block, null, DataProtectionScope.CurrentUser));
        }
    }
}

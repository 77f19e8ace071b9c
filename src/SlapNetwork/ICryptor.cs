/*
 * Disposable encryptor that exposes its IV and secret bytes. Encrypt and Decrypt take either a
 * whole array or a start and length range, and the string pair converts text to bytes and back.
 */
using System;



 

namespace SlapNetwork

{
    public interface ICryptor : IDisposable

    {

        byte[] GetIV();



        byte[] GetSecret();



        byte[] Encrypt(byte[] data);



        byte[] Encrypt(byte[] data, int start, int len);



        byte[] Decrypt(byte[] data);



        byte[] Decrypt(byte[] data, int start, int len);



        byte[] EncryptString(string data);



        string DecryptString(byte[] data);

    }

}

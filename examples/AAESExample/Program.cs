/*
 * Command-line tool that encrypts or decrypts one file with AAES, keyed by a UTF-8 password; any
 * first argument other than "decrypt" encrypts.
 */
using System;
using System.IO;
using System.Security.CryptographyX.Ciphers.AESX;
using System.Text;

if (args.Length < 4)
{
    Console.WriteLine("usage: dotnet run --project examples/AAESExample -- encrypt|decrypt PASSWORD INPUT OUTPUT");
    return 1;
}
using var aaes = new AAES(Encoding.UTF8.GetBytes(args[1]));
using var input = File.OpenRead(args[2]);
using var output = File.Create(args[3]);
aaes.EncryptDecrypt(input, output, args[0] == "decrypt" ? CryptoMode.Decrypt : CryptoMode.Encrypt);
return 0;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Selnenia.Crypto;
using Selnenia.Crypto.Example;

if (args.Length == 0)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- \"some text\"");
	return 1;
}
const int BufferLen = 32;  // Small, so that a longer text makes several messages

// Key pair, and a shared secret encapsulated to its public key
var private_key = new byte[EcP256.PrivateKeySize];
var public_key = new byte[EcP256.PublicKeySize];
EcP256.generate_key(private_key, public_key);
var secret = new byte[EcP256.SharedSecretSize];
var message = new byte[EcP256.MessageSize];
EcP256.encrypt(public_key, RandomNumberGenerator.GetBytes(EcP256.NonceSize), secret, message);

// Encrypt the text with AES keyed by the secret
var ciphertext = new MemoryStream();
var output = new CryptoOutputStream(ciphertext, new AesTransform(secret, true), BufferLen);
byte[] text = Encoding.UTF8.GetBytes(string.Join(" ", args));
output.Write(text, 0, text.Length);
output.Flush();
byte[] sent = ciphertext.ToArray();
Console.WriteLine(Convert.ToHexString(sent));

// Decapsulate the secret with the private key, and read the text back
var received = new byte[EcP256.SharedSecretSize];
EcP256.decrypt(private_key, message, received);
var input = new CryptoInputStream(new MemoryStream(sent), new AesTransform(received, false), BufferLen);
Console.WriteLine(new StreamReader(input, Encoding.UTF8).ReadToEnd());
return 0;

/*
 * Puts a native library folder on the process search path and wraps that library's P-256 key
 * generation, encrypt and decrypt calls. DllPath.init appends a subfolder of the assembly's own
 * folder, x64 or x86 by pointer size, to PATH once per process. EcP256's static constructor calls
 * it before its first native call, then reads the buffer sizes from the library into params_. Each
 * public method checks its arrays against those sizes before passing them on.
 */
using System;
using System.Runtime.InteropServices;

namespace Selnenia.Crypto
{
	internal static class DllPath
	{
		public static bool Is64BitProcess()
		{
			// An 8-byte IntPtr means a 64-bit process and selects the x64 folder; a 4-byte one
			// selects x86.
			return Marshal.SizeOf(typeof(IntPtr)) == 8;
		}

		private static object monitor = new object();
		private static bool inited = false;

		public static void init()
		{
			lock (monitor)
			{
				// The flag is read and set under the lock, so concurrent or repeated callers
				// append the folder at most once.
				if (inited) return;

				string this_dll_path = System.Reflection.Assembly.GetAssembly(typeof(DllPath)).Location;
				string this_dll_dir = System.IO.Path.GetDirectoryName(this_dll_path);
				string native_dll_dir = System.IO.Path.Combine(this_dll_dir, Is64BitProcess() ? @"x64" : @"x86");

				// We have to add the path to the DLL to our native DLL loader
				string path = Environment.GetEnvironmentVariable("PATH") ?? "";
				// The folder goes at the end, so folders already on PATH are searched first; when
				// PATH is unset the result starts with the separator.
				path = string.Format("{0}{1}{2}", path, System.IO.Path.PathSeparator, native_dll_dir);
				Environment.SetEnvironmentVariable("PATH", path);

				// Set only after PATH is updated, so if anything above throws, inited stays false
				// and a later call retries.
				inited = true;
			}
		}
	}

	public static class EcP256
	{
		private const string LibName = "Selnenia.Crypto.EC.dll";

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct Params
		{
			public int public_key_size;
			public int private_key_size;
			public int nonce_size;
			public int message_size;
			public int shared_secret_size;
		}

		[DllImport(LibName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern void ec_p256_get_params(ref Params result);

		/// <summary>
		/// Filled once by the static constructor; all five size properties read from it.
		/// </summary>
		private static Params params_;

		static EcP256()
		{
			// Must come before ec_p256_get_params, the first native call, so the folder is on PATH
			// when the library is located; the static constructor runs before any member is used.
			DllPath.init();
			ec_p256_get_params(ref params_);
		}

		public static int PublicKeySize { get { return params_.public_key_size; } }
		public static int PrivateKeySize { get { return params_.private_key_size; } }
		public static int NonceSize { get { return params_.nonce_size; } }
		public static int MessageSize { get { return params_.message_size; } }
		public static int SharedSecretSize { get { return params_.shared_secret_size; } }

		[DllImport(LibName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern void ec_p256_generate_key([MarshalAs(UnmanagedType.LPArray)] byte[] private_key, [MarshalAs(UnmanagedType.LPArray)] byte[] public_key);

		/// <summary>
		/// The native functions get bare array pointers with no lengths, so each array must match
		/// the size the library reported exactly.
		/// </summary>
		public static void generate_key(byte[] private_key, byte[] public_key)
		{
			if (private_key == null) throw new ArgumentNullException("private_key");
			if (private_key.Length != PrivateKeySize) throw new ArgumentException("private_key");
			if (public_key == null) throw new ArgumentNullException("public_key");
			if (public_key.Length != PublicKeySize) throw new ArgumentException("public_key");
			ec_p256_generate_key(private_key, public_key);
		}

		[DllImport(LibName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern void ec_p256_encrypt([MarshalAs(UnmanagedType.LPArray)] byte[] public_key, [MarshalAs(UnmanagedType.LPArray)] byte[] nonce, [MarshalAs(UnmanagedType.LPArray)] byte[] shared_secret, [MarshalAs(UnmanagedType.LPArray)] byte[] message);

		public static void encrypt(byte[] public_key, byte[] nonce, byte[] shared_secret, byte[] message)
		{
			if (public_key == null) throw new ArgumentNullException("public_key");
			if (public_key.Length != PublicKeySize) throw new ArgumentException("public_key");
			if (nonce == null) throw new ArgumentNullException("nonce");
			if (nonce.Length != NonceSize) throw new ArgumentException("nonce");
			if (shared_secret == null) throw new ArgumentNullException("shared_secret");
			if (shared_secret.Length != SharedSecretSize) throw new ArgumentException("shared_secret");
			if (message == null) throw new ArgumentNullException("message");
			if (message.Length != MessageSize) throw new ArgumentException("message");
			ec_p256_encrypt(public_key, nonce, shared_secret, message);
		}


		[DllImport(LibName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern void ec_p256_decrypt([MarshalAs(UnmanagedType.LPArray)] byte[] private_key, [MarshalAs(UnmanagedType.LPArray)] byte[] message, [MarshalAs(UnmanagedType.LPArray)] byte[] shared_secret);

		/// <summary>
		/// Same checks as encrypt without a nonce; shared_secret is checked before message, so when
		/// both are wrong the exception names shared_secret.
		/// </summary>
		public static void decrypt(byte[] private_key, byte[] message, byte[] shared_secret)
		{
			if (private_key == null) throw new ArgumentNullException("private_key");
			if (private_key.Length != PrivateKeySize) throw new ArgumentException("private_key");
			if (shared_secret == null) throw new ArgumentNullException("shared_secret");
			if (shared_secret.Length != SharedSecretSize) throw new ArgumentException("shared_secret");
			if (message == null) throw new ArgumentNullException("message");
			if (message.Length != MessageSize) throw new ArgumentException("message");
			ec_p256_decrypt(private_key, message, shared_secret);
		}
	}
}

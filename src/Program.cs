/*
 * Runs a command-line tool that hands its arguments to a Builder. "csr" plus four arguments
 * generates a request and writes `generatedCSR` to standard output. "p12" plus four arguments
 * builds a PKCS#12 file. Exit code 0 means success, 1 means an exception whose message goes to
 * standard error, and 2 means any other argument shape, which prints the usage text.
 */
using System;

namespace AppGenerateCSR
{
    class Program
    {
        static int Main(string[] args)
        {
            Builder builder = new Builder();
            try
            {
                if (args.Length == 5 && args[0] == "csr")
                {
                    builder.generateCSR(args[1], args[2], args[3], args[4]);
                    Console.Write(builder.generatedCSR);
                    return 0;
                }
                if (args.Length == 5 && args[0] == "p12")
                {
                    // generateP12 takes a SecureString, so the plain password argument is copied
                    // into one character by character.
                    System.Security.SecureString password = new System.Security.SecureString();
                    foreach (char c in args[4])
                    {
                        password.AppendChar(c);
                    }
                    builder.generateP12(args[1], args[2], args[3], password);
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            Console.Error.WriteLine("Usage: AppGenerateCSR csr SUBJECT PASSWORD NAME FOLDER");
            Console.Error.WriteLine("       AppGenerateCSR p12 CERTIFICATE P12FILE KEYFILE PASSWORD");
            return 2;
        }
    }
}

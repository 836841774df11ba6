// Does a COM client's part: creates KBpCerta, logs in, reads the server date and the provider
// names, and runs one SQL statement. Arguments: host port user [sql]
using System;
using KBpCertaBD;

static class Program
{
    static int Main(string[] args)
    {
        KBpCerta kb = new KBpCerta();
        kb.Set_Appserver(args[0], args[1]);
        try
        {
            object output;
            string error;
            if (kb.ProgramLogin(new object[] { args[2], "" }, out output, out error) != 0 || !(output is object[]))
            {
                Console.WriteLine("Login refused: " + error);
                return 1;
            }
            Console.WriteLine("Logged in as " + ((object[])output)[0]);
            Console.WriteLine("Server date: " + kb.BuscarFechaServidor());
            Console.WriteLine("Providers: " + kb.AS_GetProviderNames());
            if (args.Length > 3)
            {
                if (kb.EjecutarSQL(new object[] { args[3] }, out output, out error) != 0)
                    Console.WriteLine("SQL error: " + error);
                else
                    foreach (object row in (object[])output)
                        Console.WriteLine(row);
            }
            return 0;
        }
        finally
        {
            kb.Dispose();
        }
    }
}

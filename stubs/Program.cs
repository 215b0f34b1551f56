/*
 * Starts the stand-ins for what these machines lack, the e-Fatura REST service and SQL Server, on
 * 127.0.0.1 with the ports, credentials and files given as "--name value" pairs, and keeps them
 * running until the process is ended.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalraRix.Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var o = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                o[args[i].TrimStart('-')] = args[i + 1];

            string cap;
            new EFaturaServiceStandIn(int.Parse(o["api-port"]), o["api-kod"], o["api-sifre"], o["users"],
                o.TryGetValue("page-cap", out cap) ? int.Parse(cap) : int.MaxValue).Start();
            new SqlServerStandIn(int.Parse(o["sql-port"]), o["sql-user"], o["sql-password"], o["store"]).Start();
            Console.WriteLine("stand-ins: e-Fatura service on 127.0.0.1:" + o["api-port"] + ", SQL Server on 127.0.0.1:" + o["sql-port"]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

// Starts the stand-in of the municipality's web service on 127.0.0.1:<port>/tbw/services (WSEntrada, WSSaida).
using System;
using System.IO;
using System.Threading;

namespace webservice {
    static class Program {
        static void Main(string[] args) {
            int porta = int.Parse(args[0]);
            new ServicoMunicipio(porta, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados.xml")).Inicia();
            Console.WriteLine("web service stand-in: http://127.0.0.1:" + porta + "/tbw/services");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

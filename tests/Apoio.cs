using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using stubs;

namespace tests
{
	/// <summary>
	/// Starts the stand-in service on 127.0.0.1 and a free port, and reads the example's request files.
	/// </summary>
	public static class Apoio
	{
		public static string PortaLivre()
		{
			TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
			ouvinte.Start();
			int porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
			ouvinte.Stop();
			return "http://127.0.0.1:" + porta + "/";
		}

		public static string Servico()
		{
			string url = PortaLivre();
			new Thread(new ServicoPrefeitura(url).Atende) { IsBackground = true }.Start();
			return url;
		}

		public static T Amostra<T>(string arquivo)
		{
			using (Stream leitor = File.OpenRead(arquivo))
				return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
		}
	}
}

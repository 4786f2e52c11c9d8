// The integrator's part: creates the plug-in, reads a request file of the operation's Beltaro*Envio
// type, optionally loads a .pfx certificate, calls the operation and prints the reply.
// Use: mono Exemplo.exe Versao
//      mono Exemplo.exe OPERACAO REQUEST.xml URL [CERTIFICATE.pfx PASSWORD]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo
{
	public static class Exemplo
	{
		/// <summary>
		/// args[0] picks the path: "Versao" needs no other argument, and every operation reads the
		/// request file args[1] and sends it to the URL args[2]. With no arguments at all, args[0]
		/// throws IndexOutOfRangeException.
		/// </summary>
		public static void Main(string[] args)
		{
			IPluginSolucao plugin = new plugins.plugin_supernova_novalima();
			string resposta = null;
			if (args[0] == "Versao")
			{
				string versao = null, producao = null, homologacao = null;
				plugin.Versao(ref versao);
				plugin.RetornaURLs(ref producao, ref homologacao);
				Console.WriteLine("Versao: " + versao + "\nProducao: " + producao + "\nHomologacao: " + homologacao);
				return;
			}

			// The certificate is loaded only when both the path and the password are given. With
			// exactly four arguments it stays null and the operation gets no certificate.
			X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
			switch (args[0])
			{
				case "EnviarLoteRps":
					plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta);
					break;
				case "EnviarLoteRpsSincrono":
					// The synchronous send reuses the lot request type and passes 1 as tentativas
					// and 0 as intervalo.
					plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, 1, 0, ref resposta);
					break;
				case "ConsultarLoteRps":
					plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta);
					break;
				case "ConsultarNfseRps":
					plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], certificado, ref resposta);
					break;
				case "ConsultarNfse":
					plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), args[2], certificado, ref resposta);
					break;
				case "CancelarNfse":
					plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), args[2], certificado, ref resposta);
					break;
				default:
					// An unknown name throws before any plug-in call, so nothing is printed.
					throw new ArgumentException("Operacao desconhecida: " + args[0]);
			}
			Console.WriteLine(resposta);
			string cancelamento = null;
			if (args[0] == "CancelarNfse")
				Console.WriteLine("NotaCancelada: " + plugin.NotaCancelada(resposta, ref cancelamento));
		}

		/// <summary>
		/// Reads the whole file as T. Its root element must match T's XmlRoot name and namespace,
		/// or Deserialize throws InvalidOperationException. The using block closes the file even
		/// when Deserialize throws.
		/// </summary>
		private static T Le<T>(string arquivo)
		{
			using (Stream leitor = File.OpenRead(arquivo))
				return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
		}
	}
}

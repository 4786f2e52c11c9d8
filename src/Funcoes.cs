using System.Configuration;

namespace Funcoes
{
	public static class FunGenericas
	{
		/// <summary>
		/// Left-pads the number with zeros to the 15 digits of an ABRASF NFS-e number.
		/// </summary>
		public static string retornaNumeroNfse(string numero)
		{
			return numero.PadLeft(15, '0');
		}

		/// <summary>
		/// The prestador's "NumeroNotaPrefeitura_CNPJ" setting in the program's appSettings; false
		/// when absent.
		/// </summary>
		public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
		{
			bool valor;
			return bool.TryParse(ConfigurationManager.AppSettings["NumeroNotaPrefeitura_" + cnpj], out valor) && valor;
		}
	}
}

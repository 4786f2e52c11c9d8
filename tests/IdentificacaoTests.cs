/*
 * Checks the plug-in's version string and that both URL outputs return the same fixed text.
 */
using nfsecomum;
using Xunit;

namespace tests
{
	public class IdentificacaoTests
	{
		[Fact]
		public void VersaoERetornaURLs()
		{
			IPluginSolucao plugin = new plugins.plugin_supernova_novalima();
			string versao = null, producao = null, homologacao = null;
			// Both methods fill ref parameters, so the locals start as null.
			plugin.Versao(ref versao);
			plugin.RetornaURLs(ref producao, ref homologacao);
			Assert.Equal("4", versao);
			Assert.Equal("LINK fornecido pela prefeitura municipal", producao);
			Assert.Equal("LINK fornecido pela prefeitura municipal", homologacao);
		}
	}
}

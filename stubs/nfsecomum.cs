// Stand-in for the host's library nfsecomum, which is not here: only the members the plug-in uses.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace nfsecomum
{
    /// <summary>What the host calls on a plug-in.</summary>
    public interface IPluginSolucao
    {
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        /// <summary>Appends the line, with the date and time, to nfse.log in the current folder.</summary>
        public static void WriteLine(string linha)
        {
            File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        /// <summary>The answer of an operation that the plug-in does not offer.</summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Operacao " + operacao
                + " nao implementada</Mensagem></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}

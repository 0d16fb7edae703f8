// Stands in for the host program, which is not here: it reads an XML file into the operation's
// nfsetipos type, loads the plug-in as nfsecomum.IPluginSolucao and prints its answer.
using System;
using System.IO;
using System.Xml.Serialization;

namespace exemplo
{
    class Program
    {
        /// <summary>
        /// Deserializes the whole file into T; the reader is closed once the object is built, even
        /// if deserializing throws.
        /// </summary>
        static T Ler<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        static int Main(string[] args)
        {
            string[] operacoes = { "EnviarLoteRps", "EnviarLoteRpsSincrono", "ConsultarLoteRps", "ConsultarNfseRps", "ConsultarNfse", "CancelarNfse" };
            // Any other argument count or an unknown operation prints the usage and exits with 1
            // before the plug-in is created.
            if (args.Length != 2 || Array.IndexOf(operacoes, args[0]) < 0)
            {
                Console.WriteLine("uso: exemplo OPERACAO ARQUIVO.xml, OPERACAO uma de " + string.Join(", ", operacoes));
                return 1;
            }

            // The plug-in is created directly and then used only through the interface.
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_fgmaiss();
            string producao = null, homologacao = null, resposta = null;
            // Only producao is used afterwards, as the destination of every call; homologacao is
            // never read.
            plugin.RetornaURLs(ref producao, ref homologacao);
            // The shared folder that a server would have, under the current folder.
            Directory.CreateDirectory(producao);

            // Every call passes a null certificate, and the synchronous send gets 3 and 1000 as
            // its attempts and interval; the second argument must name an XML file whose content
            // matches the envio type of the chosen operation.
            switch (args[0])
            {
                case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Ler<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), producao, null, ref resposta); break;
                case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Ler<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), producao, null, 3, 1000, ref resposta); break;
                case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Ler<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), producao, null, ref resposta); break;
                case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Ler<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), producao, null, ref resposta); break;
                case "ConsultarNfse": plugin.BeltaroConsultarNfse(Ler<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), producao, null, ref resposta); break;
                case "CancelarNfse": plugin.BeltaroCancelarNfse(Ler<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), producao, null, ref resposta); break;
            }
            Console.WriteLine(resposta);
            // The exit code is 0 whatever the plug-in put in resposta, even an answer that reports
            // an error.
            return 0;
        }
    }
}

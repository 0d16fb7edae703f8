/*
 * Turns an RPS batch into a fixed-width text file and answers with a success XML message, while
 * the query and cancel entry points only return the not-implemented reply. BeltaroEnviarLoteRps
 * opens the file in the folder given by url, Cabecalho writes one header line, and Detalhe writes
 * one record line per RPS, each followed by description lines from DescricaoServicos. One
 * StreamWriter is passed down through these calls, so the header is written before the detail and
 * the writer is closed last. ConverteValor gives every money and rate field its digit layout, and
 * the loop index r in Detalhe links each ListaRps entry to ComplementoRps by position.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace plugins
{
    public class plugin_fgmaiss : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Appended to the log line written by each public entry point.
        /// </summary>
        private const string VERSAO = "v1.0.2 10/06/2014";

        /// <summary>
        /// Both environments get the same text. The send methods treat their url argument as a
        /// folder and join a file name to it with a backslash.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "PASTA_COMPARTILHADA_NO_SERVIDOR";

            homologacao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
        }
        /// <summary>
        /// Counts the ComplementoServicos entries whose RPS number equals numeroRps by exact string
        /// comparison, so a number padded differently does not match. DescricaoServicos uses the
        /// count to find the last matching entry, and it checks the array for null before calling.
        /// </summary>
        public int quantidadeServicos(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string numeroRps)
        {
            int qtdServico = 0;
            for (int i = 0; i < envio.ComplementoServicos.Length; i++)
            {
                if (envio.ComplementoServicos[i].IdentificacaoRps.Numero.Equals(numeroRps))
                {
                    qtdServico++;
                }
            }
            return qtdServico;
        }
        /// <summary>
        /// Writes the single header line: type digit 1, the municipal registration zero-padded to
        /// 8, the earliest and latest issue dates as yyyyMMdd, then 001. PadLeft never truncates,
        /// so a longer registration widens the line.
        /// </summary>
        private void Cabecalho(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, StreamWriter arq)
        {
            arq.Write("1");
            arq.Write(envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal.PadLeft(8, '0'));
            // The minimum starts at the current time and is replaced only by earlier dates, and
            // the maximum starts at the smallest DateTime. With an empty ListaRps the header
            // carries today's date followed by 00010101.
            DateTime dataMinima = DateTime.Now, dataMaxima = new DateTime(1, 1, 1);
            foreach (nfsetipos.tcDeclaracaoPrestacaoServico declaracao in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
            {
                DateTime dataRps = declaracao.InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
                if (dataRps.Ticks < dataMinima.Ticks)
                {
                    dataMinima = dataRps;
                }
                if (dataRps.Ticks > dataMaxima.Ticks)
                {
                    dataMaxima = dataRps;
                }
            }
            arq.Write(dataMinima.ToString("yyyyMMdd"));
            arq.Write(dataMaxima.ToString("yyyyMMdd"));
            arq.WriteLine("001");
        }

        /// <summary>
        /// Formats a decimal with no separator: the integer part is zero-padded on the left to
        /// inteiras characters, then the fraction is padded on the right to at least two. 123.4
        /// with inteiras 9 becomes 000000123 plus 40, and 5 becomes 000000005 plus 00. ToString
        /// keeps the decimal's scale, so 10.500 yields the fraction 500 and the field is one
        /// character wider.
        /// </summary>
        private string ConverteValor(decimal valor, int inteiras)
        {
            // ToString follows the current culture, so a comma decimal mark is turned into a dot
            // before the split.
            string texto = valor.ToString().Replace(",", ".");
            if (!texto.Contains("."))
            {
                return texto.PadLeft(inteiras, '0') + "00";
            }
            else
            {
                string[] partes = texto.Split('.');
                return partes[0].PadLeft(inteiras, '0') + partes[1].PadRight(2, '0');
            }
        }

        /// <summary>
        /// Writes one line per RPS in ListaRps order, each followed at once by its description
        /// lines, so a type-2 line and its type-3 lines stay together.
        /// </summary>
        private void Detalhe(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, StreamWriter arq)
        {
            // Position of the current RPS, used to read ComplementoRps, which has to be in the
            // same order as ListaRps.
            int r = 0;

            foreach (nfsetipos.tcDeclaracaoPrestacaoServico declaracao in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
            {
                arq.Write("2");
                arq.Write("0");
                arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie.PadRight(5, ' '));
                arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero.PadLeft(14, '0'));
                arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyyMMdd"));
                arq.Write("1");
                // The net value is ValorServicos minus both discounts, with 9 integer digits and 2
                // decimals. For example, 1000 minus 50 and 0 gives 00000095000.
                arq.Write(ConverteValor(declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos
                    - declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado
                    - declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado, 9));
                arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio.PadLeft(8, '0'));
                // The rate has 2 integer digits, so 2.5 is written as 0250 and 5 as 0500.
                arq.Write(ConverteValor(declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota, 2));
                arq.Write(ConverteValor(declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss, 9));
                // The ISS flag is 0 when the rate is zero or below. Otherwise it is 4 when the
                // batch complement gives a provider municipality code that differs from the
                // service's, and otherwise it is IssRetido as text. If any step of
                // ComplementoLote.DadosPrestador.Endereco is null, the provider check falls
                // through to IssRetido.
                if (declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota <= 0)
                    arq.Write("0");
                else if (envio.ComplementoLote != null && envio.ComplementoLote.DadosPrestador != null && envio.ComplementoLote.DadosPrestador.Endereco != null && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio != declaracao.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio)
                    arq.Write("4");
                else
                    arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Servico.IssRetido.ToString());

                // The taker's CPF or CNPJ is zero-padded to 14, then followed by 0 for a CNPJ and
                // 1 for anything else.
                arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item.PadLeft(14, '0'));
                if (declaracao.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj)
                    arq.Write("0");
                else
                    arq.Write("1");
                arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial.PadRight(100, ' '));
                // Without an address, spaces or zeros of widths 200, 30, 8, 40 and 2 are written
                // in its place, so the later columns keep their positions.
                if (declaracao.InfDeclaracaoPrestacaoServico.Tomador.Endereco != null)
                {
                    arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco.PadRight(200, ' '));
                    arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro.PadRight(30, ' '));
                    arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep.PadLeft(8, '0'));
                    // The municipality name comes from ComplementoRps at this RPS's position.
                    // Without complements, the 40-character field is blank.
                    if ((envio.ComplementoRps != null) && (envio.ComplementoRps.Length > 0))
                        arq.Write(envio.ComplementoRps[r].NomeMunicipioTomador.PadRight(40, ' '));
                    else
                        arq.Write("".PadRight(40, ' '));
                    arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf);
                }
                else
                {
                    arq.Write("".PadRight(200, ' '));
                    arq.Write("".PadRight(30, ' '));
                    arq.Write("".PadLeft(8, '0'));
                    arq.Write("".PadRight(40, ' '));
                    arq.Write("  ");
                }
                if (declaracao.InfDeclaracaoPrestacaoServico.Tomador.Contato != null)
                    arq.Write(declaracao.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email.PadRight(80, ' '));
                else
                    arq.Write("".PadRight(80, ' '));
                arq.Write("3");
                if (declaracao.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional == 1)
                    arq.Write("S");
                else
                    arq.Write("N");
                arq.Write("00000000000");
                // After the eleven fixed zeros, each tax takes 12 characters: 8 integer digits, 2
                // decimals and two more zeros. For example, 12.34 becomes 000000123400.
                arq.Write(ConverteValor(declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis, 8) + "00");
                arq.Write(ConverteValor(declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins, 8) + "00");
                arq.Write(ConverteValor(declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr, 8) + "00");
                arq.Write(ConverteValor(declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss, 8) + "00");
                arq.WriteLine(ConverteValor(declaracao.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll, 8) + "00");
                // The description lines must follow the record line that WriteLine just ended. r
                // is advanced only afterwards, so both calls use the same position.
                this.DescricaoServicos(envio, arq, r);
                r++;
            }
        }

        /// <summary>
        /// Writes the type-3 description lines for the RPS at position r, each starting with the
        /// digit 3.
        /// </summary>
        private void DescricaoServicos(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, StreamWriter arq, int r)
        {
            int qtd = 0, quantidadeDescricao = 0;

            // If either complement array is missing, a single line with the RPS's own
            // Discriminacao is written.
            if (envio.ComplementoServicos == null || envio.ComplementoRps == null)
            {
                nfsecomum.Log.WriteLine("primeiro");
                arq.Write("3");
                arq.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[r].InfDeclaracaoPrestacaoServico.Servico.Discriminacao);
                return;
            }
            // Matching uses the RPS number from ComplementoRps[r], not from ListaRps, so the two
            // lists must line up by position. qtd is the number of service entries for that RPS.
            qtd = quantidadeServicos(envio, envio.ComplementoRps[r].IdentificacaoRps.Numero);
            for (int i = 0; i < envio.ComplementoServicos.Length; i++)
            {
                if (envio.ComplementoServicos[i].IdentificacaoRps.Numero.Equals(envio.ComplementoRps[r].IdentificacaoRps.Numero))
                {
                    quantidadeDescricao++;
                    arq.Write("3");

                    // Only the last matching service gets the RPS Observacao, appended with no
                    // separator. With three matches, the first two lines carry the description
                    // alone. If no entry matches, no line is written for this RPS.
                    if (qtd == quantidadeDescricao)
                    {
                        arq.WriteLine(envio.ComplementoServicos[i].Servico.Discriminacao + envio.ComplementoRps[r].Observacao);
                    }
                    else
                        arq.WriteLine(envio.ComplementoServicos[i].Servico.Discriminacao);
                }
            }
        }

        /// <summary>
        /// Writes the whole batch to one file in the folder given by url, then sets resposta to a
        /// message naming that file.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_fgmaiss BeltaroEnviarLoteRps " + VERSAO);

            string nomeArquivo = envio.Arquivo;

            // A name without a dot gets .txt, so lote15 becomes lote15.txt, while lote.15 is left
            // unchanged.
            if (nomeArquivo.Contains(".") == false)
            {
                nomeArquivo += ".txt";
            }

            // This StreamWriter constructor creates the file or overwrites an existing one, and
            // writes UTF-8 text.
            StreamWriter arq = new StreamWriter(url + @"\" + nomeArquivo);
            try
            {
                this.Cabecalho(envio, arq);
                this.Detalhe(envio, arq);
            }
            finally
            {
                // Closing the writer, even when writing fails, flushes the buffered text and frees
                // the file; the success message is only built after that.
                arq.Close();
            }

            // If writing throws, this line is not reached: resposta keeps its previous value and
            // the exception goes to the caller.
            resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo><Mensagem>Arquivo " + url + @"\" + nomeArquivo + " gerado com sucesso</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
        }
		
		/// <summary>
		/// Performs the same single file write as BeltaroEnviarLoteRps and returns its message.
		/// tentativas and intervalo do not change the outcome.
		/// </summary>
		public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo,  ref string resposta)
		{
            nfsecomum.Log.WriteLine("plugin_fgmaiss BeltaroEnviarLoteRpsSincrono " + VERSAO);
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
		}

        /// <summary>
        /// This method and the other query and cancel methods only log and return the reply that
        /// Rotinas.OperacaoNaoImplementada builds for the operation's name. No file is read or
        /// written.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_fgmaiss BeltaroConsultarLoteRps " + VERSAO);

            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarLoteRps");
        }

        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_fgmaiss BeltaroConsultarNfseRps " + VERSAO);

            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfseRps");
        }

        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_fgmaiss BeltaroConsultarNfse " + VERSAO);

            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        /// <summary>
        /// A cancel request is answered the same way, with the name CancelarNfse.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_fgmaiss BeltaroCancelarNfse " + VERSAO);

            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }
    }
}

/*
 * Runs plugins.plugin_fgmaiss through IPluginSolucao: Rps and Lote build a batch in memory, and
 * Enviar hands it to the plug-in with a new empty folder as the destination. The tests then check
 * the single text file found there and the XML answer. The expected file is fixed-width: a header
 * line, then for each RPS a 613-character detail line followed by its description lines, which
 * start with "3". Most assertions slice the detail line by position, so the offsets used here fix
 * the layout the plug-in must keep.
 */
using System;
using System.IO;
using System.Linq;
using nfsecomum;
using nfsetipos;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// Used both as the service municipality in Rps and as the provider's address municipality in
    /// Lote, so the two match by default; Detalhe_IndicadorDeIss sets the service side to 1 to
    /// break the match.
    /// </summary>
    const int MunicipioPrestador = 4314902;

    /// <summary>
    /// Fixed values give a known detail line (services 100, rate 2, ISS 2, IssRetido 2, a CNPJ
    /// tomador, OptanteSimplesNacional 1); numero goes into the identification, Discriminacao and
    /// RazaoSocial so each RPS's lines can be told apart.
    /// </summary>
    static tcDeclaracaoPrestacaoServico Rps(string numero, DateTime data)
    {
        return new tcDeclaracaoPrestacaoServico { InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico
        {
            Rps = new tcInfRps { IdentificacaoRps = new tcIdentificacaoRps { Numero = numero, Serie = "A" }, DataEmissao = data },
            Servico = new tcDadosServico
            {
                Valores = new tcValoresDeclaracaoServico { ValorServicos = 100m, Aliquota = 2m, ValorIss = 2m },
                IssRetido = 2, CodigoTributacaoMunicipio = "101", Discriminacao = "Discriminacao " + numero, CodigoMunicipio = MunicipioPrestador
            },
            Tomador = new tcDadosTomador
            {
                IdentificacaoTomador = new tcIdentificacaoTomador { CpfCnpj = new tcCpfCnpj { Item = "12345678000199", ItemElementName = ItemChoiceType.Cnpj } },
                RazaoSocial = "Empresa " + numero,
                Endereco = new tcEndereco { Endereco = "Rua A", Bairro = "Centro", Uf = "RS", Cep = "90000000" },
                Contato = new tcContato { Email = "tomador@exemplo.com" }
            },
            OptanteSimplesNacional = 1
        } };
    }

    /// <summary>A batch with one complement and one service per RPS.</summary>
    static BeltaroEnviarLoteRpsEnvio Lote(params tcDeclaracaoPrestacaoServico[] lista)
    {
        // The complements reuse their RPS's own tcIdentificacaoRps object and carry its number in
        // their text, so assertions show which complement landed on which RPS.
        Func<tcDeclaracaoPrestacaoServico, tcIdentificacaoRps> id = d => d.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;
        return new BeltaroEnviarLoteRpsEnvio
        {
            Arquivo = "lote",
            EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio { LoteRps = new tcLoteRps { InscricaoMunicipal = "1234", ListaRps = lista } },
            ComplementoLote = new BeltaroComplementoLote { DadosPrestador = new tcDadosPrestador { Endereco = new tcEndereco { CodigoMunicipio = MunicipioPrestador } } },
            ComplementoRps = lista.Select(d => new BeltaroComplementoRps { IdentificacaoRps = id(d), NomeMunicipioTomador = "Municipio " + id(d).Numero, Observacao = "" }).ToArray(),
            ComplementoServicos = lista.Select(d => new BeltaroComplementoServico { IdentificacaoRps = id(d), Servico = new tcDadosServico { Discriminacao = "Servico " + id(d).Numero } }).ToArray()
        };
    }

    /// <summary>
    /// Each call gets a new GUID-named folder, so Single() checks that the plug-in wrote exactly
    /// one file and that no other run can interfere; the synchronous path gets 3 attempts and a 0
    /// interval.
    /// </summary>
    static (string pasta, string arquivo, string[] linhas, string resposta) Enviar(BeltaroEnviarLoteRpsEnvio envio, bool sincrono = false)
    {
        string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), resposta = null;
        Directory.CreateDirectory(pasta);
        IPluginSolucao plugin = new plugins.plugin_fgmaiss();
        if (sincrono)
            plugin.BeltaroEnviarLoteRpsSincrono(envio, pasta, null, 3, 0, ref resposta);
        else
            plugin.BeltaroEnviarLoteRps(envio, pasta, null, ref resposta);
        string arquivo = Directory.GetFiles(pasta).Single();
        return (pasta, Path.GetFileName(arquivo), File.ReadAllLines(arquivo), resposta);
    }

    /// <summary>The detail line of a batch of one RPS, after the change.</summary>
    static string Detalhe(Action<tcInfDeclaracaoPrestacaoServico> mudanca)
    {
        tcDeclaracaoPrestacaoServico rps = Rps("1", new DateTime(2014, 6, 2));
        mudanca(rps.InfDeclaracaoPrestacaoServico);
        string linha = Enviar(Lote(rps)).linhas[1];
        Assert.Equal(613, linha.Length);
        return linha;
    }

    [Fact]
    public void EnviarLoteRps_GravaCabecalhoDetalhesEDescricoes()
    {
        var envio = Enviar(Lote(Rps("7", new DateTime(2014, 6, 5)), Rps("8", new DateTime(2014, 6, 2))));

        Assert.Equal(5, envio.linhas.Length);
        // RPS 7 dated June 5 comes first in the list, yet the header carries InscricaoMunicipal
        // zero-padded to 8, then June 2 and then June 5, so the earliest and latest dates are
        // expected whatever the list order.
        Assert.Equal("100001234" + "20140602" + "20140605" + "001", envio.linhas[0]);
        // Worked: Numero 7 is zero-padded to 14 digits, then come the date, services 100 as
        // 00000010000 (cents, 11 digits), code 101 in 8, rate 2 as 0200, ISS 2 as 00000000200 and
        // the ISS indicator 2 at position 64.
        Assert.StartsWith("20A    00000000000007201406051" + "00000010000" + "00000101" + "0200" + "00000000200" + "2" + "12345678000199" + "0" + "Empresa 7 ", envio.linhas[1]);
        Assert.Equal("3Servico 7", envio.linhas[2]);
        Assert.StartsWith("20A    0000000000000820140602", envio.linhas[3]);
        // Endereco padded to 200, Bairro to 30, Cep, the municipality name from ComplementoRps
        // padded to 40, Uf, Email padded to 80, "3S" and eleven zeros: 200+30+8+40+2+80+2+11 =
        // 373, ending at 553.
        Assert.Equal("Rua A".PadRight(200) + "Centro".PadRight(30) + "90000000" + "Municipio 8".PadRight(40) + "RS" + "tomador@exemplo.com".PadRight(80) + "3S00000000000",
            envio.linhas[3].Substring(180, 373));
        Assert.Equal("3Servico 8", envio.linhas[4]);
        Assert.StartsWith("<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo><Mensagem>Arquivo " + envio.pasta + @"\lote.txt gerado", envio.resposta);
    }

    [Fact]
    public void EnviarLoteRpsSincrono_GravaOMesmoArquivoEDaAMesmaResposta()
    {
        var envio = Lote(Rps("7", new DateTime(2014, 6, 5)));
        var assincrono = Enviar(envio);
        var sincrono = Enviar(envio, true);

        // The same batch goes through both paths; only the folder differs, so it is cut out of
        // both answers before they are compared.
        Assert.Equal(assincrono.arquivo, sincrono.arquivo);
        Assert.Equal(assincrono.linhas, sincrono.linhas);
        Assert.Equal(assincrono.resposta.Replace(assincrono.pasta, ""), sincrono.resposta.Replace(sincrono.pasta, ""));
    }

    [Fact]
    public void RetornaURLs_DaAPastaCompartilhada()
    {
        string producao = null, homologacao = null;
        ((IPluginSolucao)new plugins.plugin_fgmaiss()).RetornaURLs(ref producao, ref homologacao);

        Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", producao);
        Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", homologacao);
    }

    [Theory]
    [InlineData("ConsultarLoteRps")]
    [InlineData("ConsultarNfseRps")]
    [InlineData("ConsultarNfse")]
    [InlineData("CancelarNfse")]
    public void OperacoesNaoImplementadas_RespondemComOProprioNome(string operacao)
    {
        // Each operation gets an empty envio, an empty destination and no certificate; the answer
        // must be named after it and lack the success code 00.
        IPluginSolucao plugin = new plugins.plugin_fgmaiss();
        string resposta = null;
        switch (operacao)
        {
            case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio(), "", null, ref resposta); break;
            case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), "", null, ref resposta); break;
            case "ConsultarNfse": plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), "", null, ref resposta); break;
            case "CancelarNfse": plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), "", null, ref resposta); break;
        }

        Assert.StartsWith("<" + operacao + "Resposta>", resposta);
        Assert.Contains(operacao + " nao implementada", resposta);
        Assert.DoesNotContain("<Codigo>00</Codigo>", resposta);
    }

    [Fact]
    public void Detalhe_ValorLiquidoENumerosDeLarguraFixa()
    {
        string linha = Detalhe(i =>
        {
            // Worked: 100.5 − 0.2 − 0.1 = 100.2 gives 00000010020, so both discounts come off
            // before the cents field; rate 5 gives 0500 and ISS 12.5 gives 00000001250.
            i.Servico.Valores = new tcValoresDeclaracaoServico
            {
                ValorServicos = 100.5m, DescontoCondicionado = 0.2m, DescontoIncondicionado = 0.1m,
                Aliquota = 5m, ValorIss = 12.5m, ValorPis = 1.5m, ValorCofins = 2m, ValorIr = 3.25m, ValorInss = 4m, ValorCsll = 99999999.99m
            };
        });

        Assert.Equal("00000010020" + "00000101" + "0500" + "00000001250", linha.Substring(30, 34));
        // The line ends in five 12-digit fields with four decimals: 1.5 gives 000000015000, and
        // 99999999.99 gives 999999999900, which fills the field exactly; 553 + 5 × 12 = 613.
        Assert.Equal("000000015000" + "000000020000" + "000000032500" + "000000040000" + "999999999900", linha.Substring(553));
    }

    [Fact]
    public void Detalhe_IndicadorDeIss()
    {
        // Each variant changes the default that gives indicator 2; semAliquota changes both the
        // rate and the municipality, yet it is expected to give 0, so a zero rate outranks the
        // municipality check.
        tcDeclaracaoPrestacaoServico semAliquota = Rps("1", DateTime.Today), foraDoMunicipio = Rps("2", DateTime.Today), retido = Rps("3", DateTime.Today);
        semAliquota.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = 0m;
        semAliquota.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = 1;
        foraDoMunicipio.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = 1;
        retido.InfDeclaracaoPrestacaoServico.Servico.IssRetido = 1;
        var lote = Lote(semAliquota, foraDoMunicipio, retido);
        string[] linhas = Enviar(lote).linhas;

        // Each RPS here has one description line, so the detail lines sit at 1, 3 and 5: zero rate
        // gives 0, other municipality gives 4 and IssRetido 1 gives 1.
        Assert.Equal("041", "" + linhas[1][64] + linhas[3][64] + linhas[5][64]);

        lote.ComplementoLote = null;
        // Without ComplementoLote there is no provider municipality to compare with, so the
        // out-of-municipality RPS is expected to give 2.
        Assert.Equal('2', Enviar(lote).linhas[3][64]);
    }

    [Fact]
    public void Detalhe_TomadorComCpfSemEnderecoNemContatoNaoOptanteDoSimples()
    {
        string linha = Detalhe(i =>
        {
            i.OptanteSimplesNacional = 2;
            i.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj { Item = "12345678901", ItemElementName = ItemChoiceType.Cpf };
            i.Tomador.Endereco = null;
            i.Tomador.Contato = null;
        });

        // A CPF is zero-padded to 14 digits, and the character after it changes from the 0 seen
        // with a CNPJ to 1.
        Assert.Equal("00012345678901" + "1", linha.Substring(65, 15));
        // With no Endereco, even the municipality name from ComplementoRps stays blank and only
        // the Cep zeros show; no Contato blanks the email, and OptanteSimplesNacional 2 turns S
        // into N.
        Assert.Equal(new string(' ', 230) + "00000000" + new string(' ', 122) + "3N", linha.Substring(180, 362));
    }

    [Fact]
    public void Descricao_ObservacaoSoNaUltimaLinhaDoRps()
    {
        var lote = Lote(Rps("1", DateTime.Today), Rps("2", DateTime.Today));
        lote.ComplementoRps[0].Observacao = " Obs 1";
        // RPS 1's service is listed twice, so it gets two description lines, and its observation,
        // leading space included, goes only on the last; RPS 2's empty Observacao leaves "3Servico
        // 2".
        lote.ComplementoServicos = new[] { lote.ComplementoServicos[0], lote.ComplementoServicos[1], lote.ComplementoServicos[0] };
        string[] linhas = Enviar(lote).linhas;

        Assert.Equal(new[] { "3Servico 1", "3Servico 1 Obs 1" }, linhas.Skip(2).Take(2));
        Assert.Equal("3Servico 2", linhas[5]);
    }

    [Fact]
    public void Descricao_LoteSemComplementosUsaADiscriminacaoDoRps()
    {
        var lote = Lote(Rps("1", DateTime.Today));
        lote.ComplementoRps = null;
        lote.ComplementoServicos = null;
        string[] linhas = Enviar(lote).linhas;

        // With no complements, the only description line comes from Discriminacao and the
        // municipality name field at 418 stays blank.
        Assert.Equal(3, linhas.Length);
        Assert.Equal(new string(' ', 40), linhas[1].Substring(418, 40));
        Assert.Equal("3Discriminacao 1", linhas[2]);
    }

    [Fact]
    public void NomeDoArquivo_GanhaTxtSoSemPonto()
    {
        var lote = Lote(Rps("1", DateTime.Today));
        // A name without a dot gets ".txt"; a name with a dot is kept.
        Assert.Equal("lote.txt", Enviar(lote).arquivo);
        lote.Arquivo = "lote.rem";
        Assert.Equal("lote.rem", Enviar(lote).arquivo);
    }
}

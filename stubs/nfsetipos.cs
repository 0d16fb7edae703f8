// Stand-in for the host's library nfsetipos, which is not here: only the types and fields the plug-in uses,
// read and written by XmlSerializer with its defaults.
using System;

namespace nfsetipos
{
    public class BeltaroEnviarLoteRpsEnvio
    {
        public string Arquivo;
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public BeltaroComplementoLote ComplementoLote;
        public BeltaroComplementoRps[] ComplementoRps;
        public BeltaroComplementoServico[] ComplementoServicos;
    }

    public class EnviarLoteRpsEnvio { public tcLoteRps LoteRps; }

    public class tcLoteRps
    {
        public string InscricaoMunicipal;
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico { public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico; }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcDadosTomador Tomador;
        public sbyte OptanteSimplesNacional;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
    }

    public class tcIdentificacaoRps { public string Numero, Serie; }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public string CodigoTributacaoMunicipio, Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos, DescontoCondicionado, DescontoIncondicionado, Aliquota, ValorIss, ValorPis, ValorCofins, ValorIr, ValorInss, ValorCsll;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador { public tcCpfCnpj CpfCnpj; }

    public class tcCpfCnpj
    {
        public string Item;
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType { Cnpj, Cpf }

    public class tcEndereco
    {
        public string Endereco, Bairro, Uf, Cep;
        public int CodigoMunicipio;
    }

    public class tcContato { public string Email; }

    public class BeltaroComplementoLote { public tcDadosPrestador DadosPrestador; }

    public class tcDadosPrestador { public tcEndereco Endereco; }

    public class BeltaroComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string NomeMunicipioTomador, Observacao;
    }

    public class BeltaroComplementoServico
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcDadosServico Servico;
    }

    public class BeltaroConsultarLoteRpsEnvio { }
    public class BeltaroConsultarNfseRpsEnvio { }
    public class BeltaroConsultarNfseEnvio { }
    public class BeltaroCancelarNfseEnvio { }
}

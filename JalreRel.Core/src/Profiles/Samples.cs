/*
 * Builds a fixed sample document of three lines that previews render instead of a real one. Every
 * line has a location and a price, two have a lot and one has an expiry. Of reuses it for other
 * document types, adding a sample partner.
 */
namespace JalreRel.Core.Profiles;

using JalreRel.Core;

/// <summary>
/// Documento de exemplo para o teste ponto-a-ponto de um perfil: a pré-visualização mostra o ficheiro como seria gerado,
/// sem enviar nada. 3 linhas com localização e preço, e lote e validade em algumas.
/// </summary>
public static class Samples
{
    /// <summary>
    /// CreatedAt is the current local time in round-trip format, so each call yields a new
    /// timestamp while every other value stays fixed.
    /// </summary>
    public static Dc2Document Inventory() => new()
    {
        Id = "amostra",
        Type = "inventario",
        Number = "INV 2026/0042",
        CreatedAt = DateTimeOffset.Now.ToString("o"),
        Warehouse = "A1",
        Device = new DeviceInfo { Id = "AMOSTRA", Name = "PDA-ARMAZEM-1" },
        Lines =
        [
            new Dc2Line { Code = "LUS15P6", Ean = "5601234567890", Description = "Água Luso 1,5 L · pack 6", Qty = 24, Expected = 30, Lot = "L2611-04", Expiry = "2027-06-30", Location = "A-03-02", Price = 3.49 },
            new Dc2Line { Code = "CMP1L", Ean = "5601239870001", Description = "Sumo Compal Laranja 1 L", Qty = 48, Expected = 48, Lot = "L2610-11", Location = "A-03-02", Price = 1.29 },
            new Dc2Line { Code = "GAL750", Ean = "5601029384756", Description = "Azeite Gallo 750 ml", Qty = 14, Expected = 12, Location = "A-03-01", Price = 6.99 },
        ],
    };

    /// <summary>Versão do inventário com o tipo alterado (devoluções, reposição, …) e um parceiro de exemplo.</summary>
    public static Dc2Document Of(string type)
    {
        // A new document is built on every call, so changing its type, number and partner here
        // leaves other samples untouched.
        var d = Inventory();
        d.Type = type;
        // The number prefix is the first three characters of the type in upper case, e.g.
        // "devolucoes" gives "DEV". A type shorter than three characters makes Substring throw.
        d.Number = type.Substring(0, 3).ToUpperInvariant() + " 2026/0001";
        d.Partner = new PartnerInfo { Name = "Cliente Exemplo", Nif = "501442600" };
        return d;
    }
}

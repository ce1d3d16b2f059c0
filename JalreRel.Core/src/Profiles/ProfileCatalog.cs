/*
 * Holds one shared instance of each profile and looks profiles up by Id.
 */
namespace JalreRel.Core.Profiles;

public static class ProfileCatalog
{
    /// <summary>
    /// Returns null when no profile has that id; the first match in All wins.
    /// </summary>
    public static ErpProfile? Get(string id) => All.FirstOrDefault(p => p.Id == id);

    public static readonly IReadOnlyList<ErpProfile> All = new ErpProfile[]
    {
        new NetboProfile(),
        new MoloniProfile(),
        new VendusProfile(),
        new Sage50Profile(),
        new SageRetailProfile(),
        new PhcCsProfile(),
        new PhcGoProfile(),
        new PrimaveraProfile(),
        new JasminProfile(),
        new EticadataProfile(),
        new ToconlineProfile(),
        new XdPosProfile(),
        new XdSobaProfile(),
        new GenericFileProfile(),
        new SapB1Profile(),
        new As400Profile(),
    };
}

namespace Forensics.Iis
{
    /// <summary>The category of the applications an IIS analysis reports.</summary>
    internal enum DataCategories
    {
        IIS
    }

    /// <summary>The type of the applications an IIS analysis reports.</summary>
    internal enum ApplicationTypes
    {
        IIS
    }
}

namespace Microsoft.Samples.SqlServer.RowLevelSecurity.LabelInfo
{
    /// <summary>
    /// Where a label policy's tables live: in dbo, or in a schema of its own.
    /// </summary>
    public enum SchemaOption
    {
        dbo,
        NotDbo
    }

    /// <summary>
    /// The symmetric key algorithm used for cell-level security.
    /// </summary>
    public enum EncryptionAlgorithm
    {
        DES,
        TRIPLE_DES,
        TRIPLE_DES_3KEY,
        RC2,
        RC4,
        RC4_128,
        DESX,
        AES_128,
        AES_192,
        AES_256
    }

    /// <summary>
    /// Whether a user needs any or all of a label's markings in a category.
    /// </summary>
    public enum CompareRule
    {
        Any,
        All
    }

    /// <summary>
    /// How many markings of a category one label may hold.
    /// </summary>
    public enum Cardinality
    {
        Single,
        Multiple
    }

    /// <summary>
    /// The kind of principal that a marking's role name is.
    /// </summary>
    public enum RoleType
    {
        DatabaseRole,
        WindowsGroup
    }
}

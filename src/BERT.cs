namespace IPChanger
{
    /// <summary>
    /// The instrument the dialog configures; IPConfiguration only holds a field of this type.
    /// </summary>
    class BERT
    {
    }
}

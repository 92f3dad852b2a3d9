internal sealed partial class DecodedText
{
    private string text = string.Empty;
    public DecodedText(string value)
    {
        // Only the decoded form is kept; the raw constructor argument is not stored.
        this.text = this.Decode(value);
    }
}

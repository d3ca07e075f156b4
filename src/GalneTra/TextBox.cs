namespace GalneTra
{
    /// <summary>
    /// Text input on the web page; Type is the HTML input type ("text" or "time").
    /// </summary>
    public class TextBox : ButtonGroup
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Text { get; set; }
    }
}

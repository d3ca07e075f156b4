/*
 * Abstract base that gives each web control a public Name and Id.
 */
namespace WebApi
{
    public abstract class WebControl
    {
        public string Name;
        public string Id;
    }
}

/*
 * The two kinds of update source: a plain HTTP source or GitHub.
 */
namespace BMS.Desktop.Infrastructure
{
    public enum UpdateSourceType
    {
        Http,
        GitHub
    }
}

/*
 * Contract for objects that report a string key naming their data template.
 */
namespace SolnoRen.Utility
{
    public interface IDataTemplateSelector
    {
        string GetDataTemplateKey();
    }
}

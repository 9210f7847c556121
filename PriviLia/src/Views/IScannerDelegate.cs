/*
 * Asynchronous callback that receives each scanned code with its symbology name.
 */
using System.Threading.Tasks;

namespace PriviLia.Views;


public interface IScannerDelegate
{
    Task DidScanAsync(string symbology, string code);
}

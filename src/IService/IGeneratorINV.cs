/*
 * Contract for verifying invoice data given as raw bytes, returning an int.
 */
namespace EldeNo.IService
{
  public interface IGeneratorINV
  {
    int VerifyInvoice(byte[] invdata);
  }
}

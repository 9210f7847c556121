/*
 * Three QR code reader options: ZXING, SCANDIT and MLKIT.
 */
namespace PriviLia.Helpers;

public enum QRReaders
{
    ZXING,
    SCANDIT,
    MLKIT
}

using System;
using System.Security.Cryptography;

internal sealed class XorCipher : SymmetricAlgorithm, ICryptoTransform, IDisposable
{
    public bool CanReuseTransform
    {
        get { return true; }
    }

    public bool CanTransformMultipleBlocks
    {
        get { return true; }
    }

    public int InputBlockSize
    {
        get { return 16; }
    }

    public int OutputBlockSize
    {
        get { return 16; }
    }

    public XorCipher()
    {
        LegalKeySizesValue = new[] { new KeySizes(128, 128, 0) };
        KeySize = 128;
        LegalBlockSizesValue = new[] { new KeySizes(128, 128, 0) };
        BlockSize = 128;
    }

    public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
    {
        key.CopyTo(Key, 0);
        iv.CopyTo(IV, 0);
        return this;
    }

    public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
    {
        key.CopyTo(Key, 0);
        iv.CopyTo(IV, 0);
        return this;
    }

    public override void GenerateIV()
    {
        var array = new byte[16];
        RandomNumberGenerator.Fill(array);
        IV = array;
    }

    public override void GenerateKey()
    {
        var array = new byte[16];
        RandomNumberGenerator.Fill(array);
        Key = array;
    }

    public int TransformBlock(byte[] src, int srci, int num, byte[] dst, int dsti)
    {
        int num2 = Key.Length;
        for (var i = 0; i < num; i++)
        {
            int num3 = IV.Length;
            int num4 = IV[i % num3];
            dst[i + dsti] = (byte) (src[i + srci] ^ Key[num4 % num2]);
        }

        return num;
    }

    public byte[] TransformFinalBlock(byte[] src, int srci, int num)
    {
        var array = new byte[num];
        TransformBlock(src, srci, num, array, 0);
        return array;
    }
}

// Stand-in for the CLZF2 LZF codec: raw LZF (no header); a control byte below 32 starts a run of ctrl+1 literals, otherwise it is a back reference.
using System;
using System.IO;

public static class CLZF2
{
    const int MaxLiteral = 32, MaxOffset = 8192, MaxMatch = 264, HashBits = 14;

    public static byte[] Compress(byte[] input)
    {
        MemoryStream output = new MemoryStream();
        int[] table = new int[1 << HashBits];
        for (int i = 0; i < table.Length; i++) table[i] = -1;
        int ip = 0, litStart = 0, len = input.Length;
        while (ip < len)
        {
            if (ip + 2 < len)
            {
                int h = Hash(input, ip);
                int r = table[h];
                table[h] = ip;
                if (r >= 0 && ip - r <= MaxOffset && input[r] == input[ip] && input[r + 1] == input[ip + 1] && input[r + 2] == input[ip + 2])
                {
                    int max = Math.Min(len - ip, MaxMatch), ml = 3;
                    while (ml < max && input[r + ml] == input[ip + ml]) ml++;
                    WriteLiterals(output, input, litStart, ip);
                    int off = ip - r - 1, l = ml - 2;
                    if (l < 7) output.WriteByte((byte)((l << 5) | (off >> 8)));
                    else { output.WriteByte((byte)((7 << 5) | (off >> 8))); output.WriteByte((byte)(l - 7)); }
                    output.WriteByte((byte)off);
                    for (int i = ip + 1; i < ip + ml && i + 2 < len; i++) table[Hash(input, i)] = i;
                    ip += ml;
                    litStart = ip;
                    continue;
                }
            }
            ip++;
        }
        WriteLiterals(output, input, litStart, len);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] input)
    {
        MemoryStream output = new MemoryStream(input.Length * 2);
        int ip = 0;
        while (ip < input.Length)
        {
            int ctrl = input[ip++];
            if (ctrl < 32)
            {
                int n = ctrl + 1;
                if (ip + n > input.Length) throw new InvalidDataException("LZF literal run past the end of the input");
                output.Write(input, ip, n);
                ip += n;
                continue;
            }
            int l = ctrl >> 5;
            if (l == 7)
            {
                if (ip >= input.Length) throw new InvalidDataException("LZF length byte missing");
                l += input[ip++];
            }
            if (ip >= input.Length) throw new InvalidDataException("LZF offset byte missing");
            int from = (int)output.Length - ((ctrl & 0x1f) << 8) - input[ip++] - 1;
            if (from < 0) throw new InvalidDataException("LZF back reference before the start of the output");
            byte[] buf = output.GetBuffer();
            for (int i = 0; i < l + 2; i++)
            {
                output.WriteByte(buf[from + i]);
                buf = output.GetBuffer();
            }
        }
        return output.ToArray();
    }

    static int Hash(byte[] b, int i)
    {
        uint v = (uint)((b[i] << 16) | (b[i + 1] << 8) | b[i + 2]);
        return (int)((v * 2654435761u) >> (32 - HashBits));
    }

    static void WriteLiterals(MemoryStream output, byte[] input, int start, int end)
    {
        while (start < end)
        {
            int n = Math.Min(MaxLiteral, end - start);
            output.WriteByte((byte)(n - 1));
            output.Write(input, start, n);
            start += n;
        }
    }
}

/*
 * Checks installed support files against fixed SHA-256 digests and unpacks an embedded resource
 * into a caller-supplied stream. VerifyFiles and WriteTo are independent, but they share the
 * Repair exception and the lowercase ToHex encoding, so every integrity failure shows the same
 * message. WriteTo checks the resource's overall digest and then its HMAC tag before it decrypts
 * with AES-CBC and decompresses with gzip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

internal static class ErpRuntime {
    /// <summary>
    /// The evaluated script buffers all of stdin and parses it as JSON. It then builds a vm.Script
    /// whose source is bootstrap.length spaces, using the base64 bootstrap.bytes as cached
    /// bytecode, and throws if that cache is rejected. The result is called as a CommonJS-style
    /// wrapper, and module.exports is then invoked with the parsed document and require. Any
    /// failure prints only the fixed marker and sets exit code 1.
    /// </summary>
    internal const string NodeArguments = "--no-lazy --no-flush-bytecode --eval \"const b=[];process.stdin.on('data',x=>b.push(x));process.stdin.on('end',()=>{try{const p=JSON.parse(Buffer.concat(b).toString('utf8'));const v=require('node:vm');const s=new v.Script(' '.repeat(p.bootstrap.length),{cachedData:Buffer.from(p.bootstrap.bytes,'base64'),filename:'braranix-erp/bootstrap'});if(s.cachedDataRejected)throw Error('Runtime bytecode mismatch');const m={exports:{}};s.runInThisContext()(m.exports,require,m,'braranix-erp/bootstrap',process.cwd());m.exports(p,require);}catch(e){console.error('BRARANIX_ERP_RUNTIME_INVALID');process.exitCode=1;}});\"";
    private const int EncryptedLength = 3403688;
    private const int PlainLength = 5801931;
    private const string PayloadHash = "3c44443f9b1465fec971c1558555f17d4ee7b5351337aa4a01b38e0d35f04d4c";
    private static readonly byte[] CipherKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    private static readonly byte[] AuthenticationKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    /// <summary>
    /// FileNames and FileHashes are paired by index, so any entry added, removed or reordered in
    /// one array needs the same change in the other.
    /// </summary>
    private static readonly string[] FileNames = new string[] { "node.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "BRARANIX-ERP.exe.config", "invoice-pdfium.cjs", "pdfium.wasm", "tesseract-core-lstm.js", "tesseract-core-lstm.wasm", "PDFium-LICENSE.txt", "PDFium-Notices.txt", "Tesseract-LICENSE.txt", "eng.traineddata.gz", "ara.traineddata.gz", "fas.traineddata.gz", "tur.traineddata.gz", "kur.traineddata.gz" };
    private static readonly string[] FileHashes = new string[] { "33b1bc1a8aca11fd5a4f2699e51019c63c0af30cf437701d07af69be7706771b", "a5878dec68ba65280d0bb450b1029dad9bb380b9f24cdac4503ee6a919581e56", "234c53621521aa7f45849e5980bfa5ffffb7dc1cb08b054dd634c2c82f679bd7", "9468470d6a4d11179ec179183d130465a380e0dedfdbe1fc2ab404c86c45a85e", "07b973121e082c41abcea860d9db158cc1a04502ab6483ca929bbd88281ee988", "a77b527bd07187e0a4c3cab00bca8ff2b21773d0b408f9f61ac8bdc66fcdbdc2", "beeaf5bbff216d555fecec7cd486072838c4632a2272d31b52ef1fd05008fe7c", "6510efc4e8b45c5465df30679b9911ffe0071cd2ee982fa064e6f5136ef2de85", "66b17df6e20c5329a17ffa9c202a47eaa3e32500b253d4c7f38e7f2bc01457c3", "b60c044f81876f350bf5e309071bfc2057c444efd07d2b82790b786049d9d83f", "039516186de05f17dd1375c585e2c4d1fb5af1df88f350f05612030e6ef27307", "c6596eb7be8581c18be736c846fb9173b69eccf6ef94c5135893ec56bd92ba08", "45b4cb346724ac1774f1c36f42f182b887bcdb28ebe63e6fff90ac41f3fcff91", "f4746c44b02342dd5b3d4f0198000f47d7c49f1a229e63e0f436c0592dcd9639", "b5847360e25f646c55449f1fe93eee57d53e406a265ead2374e7320bf0b82025", "384ba0dc28040451b7818d7d60e0a88df0d3003fa5a01d713a468779bc3d8c04", "f74622a5a86598bc535f5eef218e756806e598bd84b01104afe84a107e38e99a" };
    private static InvalidOperationException Repair() { return new InvalidOperationException("BRARANIX ERP program files were changed or are incomplete. Repair the installation."); }
    internal static void VerifyFiles(string root) {
        for (int i = 0; i < FileNames.Length; i++) {
            string path = Path.Combine(root, FileNames[i]);
            // Both missing files and reparse points, such as symbolic links or junctions, fail
            // this check, so each digest is taken over a real file in the root folder.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw Repair();
            using (FileStream input = File.OpenRead(path)) using (SHA256 sha = SHA256.Create())
                if (!string.Equals(ToHex(sha.ComputeHash(input)), FileHashes[i], StringComparison.Ordinal)) throw Repair();
        }
    }
    internal static void WriteTo(Stream output) {
        byte[] payload = new byte[EncryptedLength];
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("BRARANIX.ERP.Runtime")) {
            // A missing resource yields null and fails here, as does any length other than
            // EncryptedLength.
            if (input == null || input.Length != EncryptedLength) throw Repair();
            int offset = 0;
            while (offset < payload.Length) {
                int read = input.Read(payload, offset, payload.Length - offset);
                // Read may return fewer bytes than requested, so the loop runs until the buffer is
                // full. A zero read means the stream ended early.
                if (read == 0) throw Repair();
                offset += read;
            }
        }
        using (SHA256 sha = SHA256.Create()) {
            if (!string.Equals(ToHex(sha.ComputeHash(payload)), PayloadHash, StringComparison.Ordinal)) throw Repair();
        }
        // Payload layout: bytes 8 to 23 are the IV, bytes 24 up to protectedEnd are ciphertext,
        // and the last 32 bytes are an HMAC-SHA256 tag over everything before them. With 3403688
        // bytes, protectedEnd is 3403656 and the ciphertext is 3403632 bytes long.
        int protectedEnd = payload.Length - 32;
        byte[] tag;
        using (HMACSHA256 hmac = new HMACSHA256(AuthenticationKey)) tag = hmac.ComputeHash(payload, 0, protectedEnd);
        int difference = 0;
        // Differences are ORed together across all 32 bytes, with no early exit at the first
        // mismatch.
        for (int i = 0; i < 32; i++) difference |= tag[i] ^ payload[protectedEnd + i];
        if (difference != 0) throw Repair();
        byte[] iv = new byte[16];
        Buffer.BlockCopy(payload, 8, iv, 0, 16);
        using (Aes aes = Aes.Create()) {
            aes.Key = CipherKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (MemoryStream encrypted = new MemoryStream(payload, 24, protectedEnd - 24, false))
            using (CryptoStream stream = new CryptoStream(encrypted, aes.CreateDecryptor(), CryptoStreamMode.Read))
            using (GZipStream gzip = new GZipStream(stream, CompressionMode.Decompress)) {
                byte[] buffer = new byte[65536];
                int written = 0;
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) != 0) {
                    // Every earlier chunk has already been written to output, so the caller's
                    // stream can hold partial data when Repair is thrown.
                    written = checked(written + read);
                    if (written > PlainLength) throw Repair();
                    output.Write(buffer, 0, read);
                }
                // Output is rejected if it is too long (checked inside the loop) or too short
                // (checked here, once the stream ends).
                if (written != PlainLength) throw Repair();
                output.Flush();
            }
        }
        // This line runs only when every check has passed, because a thrown Repair skips it.
        Array.Clear(payload, 0, payload.Length);
    }
    private static string ToHex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
}

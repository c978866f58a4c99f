using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using ScottGarland;

/**
 * This script generates download codes for restricted content.  For each unlockable item, it
 * will create a .txt file with one line per download code.
 *
 * After decrypting a key, one should get the item being promoted, the date the key was created,
 * and a sequence number.
 */
using UnityEngine.UI;

/// <summary>
/// Builds and reads download codes. Each code is one 16-byte cipher block holding item, date and
/// sequence number.
/// </summary>
public class KeyGen
{
    private const uint MIN_YEAR = 2015;
    private const uint MAX_YEAR = 2100; // year 2100
    private const uint MAX_MONTH = 12;
    private const uint MAX_DAY = 31;                // Too lazy to validate # days in each month
    private const uint MAX_SEQUENCE_NUMBER = 100000;
    private const uint CODE_DASH_EVERY_X_CHARS = 5;             // How many characters in a group before inserting a dash
    private const char CODE_DASH_CHAR = '-';                    // What the "dash" will be
    private const string CODES_FILE_TYPE = "txt"; // Output files extension

    private static string[] UNLOCKABLE_ITEMS = {
        "None",
        "ExampleDLC1",
        "ExamplePromoContent1"
    };
    private static byte[] CRYPTO_SALT = { 1, 2, 3, 4, 5, 6 }; // 6 bytes (48 bits) of salt
    // We use a 128-bit block cipher; changing cipher type will require recomputing the actual IV and Key and changing the length of the salt
    private static byte[] CRYPTO_IV = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };

    private static byte[] CRYPTO_KEY = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15,
                                         16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31 };

    public class KeyData
    {
        public uint itemIndex;
        public DateTime date;
        public uint sequenceNumber;
        /// <summary>
        /// An out-of-range item leaves itemIndex at 0, which the rest of the code treats as
        /// invalid.
        /// </summary>
        public KeyData(uint item, int year, int month, int day, uint seq)
        {
            // Use the index into UNLOCKABLE_ITEMS rather than a string name
            if (item < UNLOCKABLE_ITEMS.Length)
            {
                this.itemIndex = item;
            }
            this.date = new DateTime(year, month, day);
            this.sequenceNumber = seq;
        }
        public KeyData(byte[] bytes)
        {
            this.LoadDataFromBytes(bytes);
        }
        public string GetItem()
        {
            // Invalid keys have itemIndex 0 and so report "None".
            return UNLOCKABLE_ITEMS[this.itemIndex];
        }
        /// <summary>
        /// Builds a 15-byte big-endian payload: item at 0, year at 1 and 3, month at 5, day at 7,
        /// and the sequence at 8, 10, 12 and 14. Salt bytes fill 2, 4, 6, 9, 11 and 13. Example:
        /// year 2015 is 0x07DF, giving 0x07 at 1 and 0xDF at 3.
        /// </summary>
        public byte[] GetBytes()
        {
            // Convert each item to 4 bytes, reverse them (potentially if little endian), then take the byte (0-255) we want
            byte[] itemBytes = (BitConverter.GetBytes(this.itemIndex));
            if (BitConverter.IsLittleEndian)
                Array.Reverse(itemBytes);
            // Only the lowest byte of the index is kept, so the item list must stay below 256
            // entries.
            byte item = itemBytes[3];

            UInt32 yearNumber = (UInt32)this.date.Year;
            byte[] yearBytes = BitConverter.GetBytes(yearNumber);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(yearBytes);
            byte[] year = { yearBytes[2], yearBytes[3] };

            UInt32 month = (UInt32)date.Month;
            byte[] monthBytes = BitConverter.GetBytes(month);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(monthBytes);
            byte monthByte = monthBytes[3];

            UInt32 day = (UInt32)date.Day;
            byte[] dayBytes = BitConverter.GetBytes(day);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(dayBytes);
            byte dayByte = dayBytes[3];

            byte[] seqBytes = BitConverter.GetBytes(this.sequenceNumber);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(seqBytes);
            byte[] sequence = { seqBytes[0], seqBytes[1], seqBytes[2], seqBytes[3] };
            // Pad out the key data with metadata that allows us to validate decoding quickly
            byte[] bytes = { item, year[0], CRYPTO_SALT[0], year[1], CRYPTO_SALT[1], monthByte, CRYPTO_SALT[2], dayByte,
                            sequence[0], CRYPTO_SALT[3], sequence[1], CRYPTO_SALT[4], sequence[2], CRYPTO_SALT[5], sequence[3] };
            return bytes;
        }
        /// <summary>
        /// itemIndex 0 is the failure signal. Every early return leaves it at 0, and callers must
        /// check it before using date or sequence.
        /// </summary>
        public void LoadDataFromBytes(byte[] bytes)
        {
            // Ensure itemIndex is set back to 0, so we can error out on invalid keys
            this.itemIndex = 0;
            // Decrypt returns an empty array for input that is not exactly one block, and that
            // also ends here.
            if (bytes.Length < 15)
                return;

            // Check if salt appears correct.  Does not actually decrypt the salt, just compares to above array
            if (bytes[2] != CRYPTO_SALT[0]) return;
            if (bytes[4] != CRYPTO_SALT[1]) return;
            if (bytes[6] != CRYPTO_SALT[2]) return;
            if (bytes[9] != CRYPTO_SALT[3]) return;
            if (bytes[11] != CRYPTO_SALT[4]) return;
            if (bytes[13] != CRYPTO_SALT[5]) return;

            byte[] itemBytes = { 0, 0, 0, bytes[0] };
            if (BitConverter.IsLittleEndian)
                Array.Reverse(itemBytes);
            UInt32 item = BitConverter.ToUInt32(itemBytes, 0);
            // The item byte is checked against the current list, so removing entries invalidates
            // codes issued for them.
            if (item >= UNLOCKABLE_ITEMS.Length)
                return;
            this.itemIndex = item;

            // we don't want 0 returned (would be set to "None")
            if (this.itemIndex == 0)
                return;

            byte[] yearBytes = { 0, 0, bytes[1], bytes[3] };
            if (BitConverter.IsLittleEndian)
                Array.Reverse(yearBytes);
            UInt32 year = BitConverter.ToUInt32(yearBytes, 0);

            byte[] monthBytes = { 0, 0, 0, bytes[5] };
            if (BitConverter.IsLittleEndian)
                Array.Reverse(monthBytes);
            UInt32 month = BitConverter.ToUInt32(monthBytes, 0);

            byte[] dayBytes = { 0, 0, 0, bytes[7] };
            if (BitConverter.IsLittleEndian)
                Array.Reverse(dayBytes);
            UInt32 day = BitConverter.ToUInt32(dayBytes, 0);

            if (year < MIN_YEAR || year > MAX_YEAR
                || month > MAX_MONTH || day > MAX_DAY)
            {
                this.itemIndex = 0;
                return;
            }
            this.date = new DateTime((Int32)year, (Int32)month, (Int32)day);

            byte[] seqBytes = {
                                  bytes[8],
                                  bytes[10],
                                  bytes[12],
                                  bytes[14]
                              };
            if (BitConverter.IsLittleEndian)
                Array.Reverse(seqBytes);
            UInt32 sequence = BitConverter.ToUInt32(seqBytes, 0);

            // Accepts up to MAX_SEQUENCE_NUMBER, matching the nb limit in GenerateKeys, where
            // sequences run from 0 to nb-1.
            if (sequence > MAX_SEQUENCE_NUMBER)
            {
                this.itemIndex = 0;
                return;
            }
            this.sequenceNumber = sequence;
        }
    }
    public KeyGen()
    {
    }

    // Use this for initialization
    void Start()
    {

    }

    /* Generate keys for a string name of an item */
    public void GenerateKeys(string item, uint nb, string dir)
    {
        DateTime now = DateTime.UtcNow;
        this.GenerateKeys(item, nb, dir, now);
    }

    /* Generate keys for a numeric index into UNLOCKABLE_ITEMS */
    public void GenerateKeys(uint item, uint nb, string dir)
    {
        DateTime now = DateTime.UtcNow;
        this.GenerateKeys(item, nb, dir, now);
    }

    /* Generate keys for a string name of an item */
    public void GenerateKeys(string item, uint nb, string dir, DateTime date)
    {
        // Look up the item's index, then pass to our primary function
        string[] items = UNLOCKABLE_ITEMS;
        // An unmatched name stays at 0, which the primary overload rejects as "None". Matching
        // ignores case.
        uint itemIndex = 0;
        for (uint i = 0; i < items.Length; i++)
            if (string.Equals(items[i], item, StringComparison.OrdinalIgnoreCase))
            {
                itemIndex = i;
                break;
            }
        this.GenerateKeys(itemIndex, nb, dir, date);
    }
    /* Primary function, will generate first digit as an index into UNLOCKABLE_ITEMS */
    public void GenerateKeys(uint item, uint nb, string dir, DateTime date)
    {
        if (item == 0)
        {
            UnityEngine.Debug.Log("Item code for None, so no codes will be produced.");
            return;
        }
        if (item >= UNLOCKABLE_ITEMS.Length)
        {
            UnityEngine.Debug.Log("Invalid item code.");
            return;
        }
        // Sequences restart at 0 for each item and day, so at most MAX_SEQUENCE_NUMBER codes fit
        // in one file.
        if (nb > MAX_SEQUENCE_NUMBER)
        {
            UnityEngine.Debug.Log("Too many codes to produce (Maximum " + MAX_SEQUENCE_NUMBER + " per unlockable item per day).");
            return;
        }

        // This check also rejects an empty dir before the last-character index below.
        if (!Directory.Exists(dir))
        {
            UnityEngine.Debug.Log("Specified directory doesn't exist.");
            return;
        }

        // Validation done, let's do the work.
        // Path.Combine isn't available, so manually concatenate the file name.
        if (dir[dir.Length - 1] != '\\' && dir[dir.Length - 1] != '/')
        {
            dir = dir + "/";
        }
        String filename = UNLOCKABLE_ITEMS[item].Replace(" ", string.Empty);
        filename = filename.ToLower();

        String filepath = string.Empty;
        // The file is named YYYYMMDD-itemname.txt, for example with exampledlc1.
        filepath = filepath + date.Year.ToString("D4") + date.Month.ToString("D2") + date.Day.ToString("D2");
        filepath += '-';
        filepath += filename;
        filepath += '.';
        filepath += CODES_FILE_TYPE;

        // The key, IV and payload are fixed, so the same item, date and sequence always give the
        // same code. An existing file would only repeat codes already issued.
        if (File.Exists(dir + filepath))
        {
            UnityEngine.Debug.Log("File already exists. Try producing the codes as of another date.");
            return;
        }

        StreamWriter codeFile = new StreamWriter(dir + filepath);

        for (uint seq = 0; seq < nb; seq++)
        {
            KeyData key = new KeyData(item, date.Year, date.Month, date.Day, (uint)seq);
            // The 15-byte payload is padded by the cipher to exactly one 16-byte block, which
            // Decrypt requires.
            byte[] encrypted = this.Encrypt(key.GetBytes());
            String code = this.PrintCode(encrypted);
            codeFile.WriteLine(code);
        }

        codeFile.Close();
    }

    public KeyData RedeemCode(string code)
    {
        byte[] enc = this.ReadCode(code);
        byte[] dec = this.Decrypt(enc);
        KeyData key = new KeyData(dec);
        return key;
    }
    private byte[] Encrypt(byte[] key)
    {
        // The default CBC mode and padding must match in Decrypt, or redeemed codes will not
        // parse.
        RijndaelManaged cipher = new RijndaelManaged();
        cipher.BlockSize = 128;
        cipher.IV = CRYPTO_IV;
        cipher.Key = CRYPTO_KEY;

        ICryptoTransform encryptor = cipher.CreateEncryptor();

        // We aren't really streaming anything, just use an in-memory buffer
        MemoryStream encStream = new MemoryStream();
        CryptoStream encrypt = new CryptoStream(encStream, encryptor, CryptoStreamMode.Write);
        encrypt.Write(key, 0, key.Length);
        encrypt.Close();
        return encStream.ToArray();
    }

    private byte[] Decrypt(byte[] encryptedKey)
    {
        RijndaelManaged cipher = new RijndaelManaged();
        cipher.BlockSize = 128;
        if (encryptedKey.Length != (cipher.BlockSize / 8))    // Encrypted data must be exactly one block
        {
            return new byte[0];
        }
        cipher.IV = CRYPTO_IV;
        cipher.Key = CRYPTO_KEY;

        ICryptoTransform decryptor = cipher.CreateDecryptor();

        // We aren't really streaming anything, just use an in-memory buffer
        MemoryStream decStream = new MemoryStream();
        CryptoStream decrypt = new CryptoStream(decStream, decryptor, CryptoStreamMode.Write);
        decrypt.Write(encryptedKey, 0, encryptedKey.Length);
        decrypt.Close();
        return decStream.ToArray();
    }

    private byte[] GetHash(uint seq)
    {
        byte[] arraySeq = BitConverter.GetBytes(seq);
        return this.GetHash(arraySeq);
    }

    private byte[] GetHash(byte[] seq)
    {
        SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
        return sha1.ComputeHash(seq);
    }

    private string PrintCode(byte[] encryptedKey)
    {
        BigInteger bigKey = new BigInteger(encryptedKey);
        string rval = bigKey.ToString(36).ToUpper();
        // 128 bits never need more than 25 base-36 digits, since 36^25 is about 8.1e38 and 2^128
        // is about 3.4e38. Zero-padding keeps every code the same length.
        while (rval.Length < 25)
        {        // Insert 0s to the left to keep lengths the same
            rval = rval.Insert(0, "0");
        }
        string dash = new string(CODE_DASH_CHAR, 1);
        uint dashCount = 0;
        uint rvalLen = (uint)rval.Length;
        // Inserts a dash after every five characters, with none at the end. 25 characters give
        // XXXXX-XXXXX-XXXXX-XXXXX-XXXXX, 29 in all.
        for (int i = 0; i < rvalLen; ++i)
        {
            if (dashCount >= CODE_DASH_EVERY_X_CHARS)
            {
                rval = rval.Insert(i, dash);
                dashCount = 0;
                rvalLen++;      // length just grew one bigger
            }
            else
            {
                dashCount++;
            }
        }
        return rval;
    }

    private byte[] ReadCode(string code)
    {
        string dash = new string(CODE_DASH_CHAR, 1);
        // Dashes are only separators and are removed before parsing.
        string codeSansDashes = code.Replace(dash, string.Empty);

        BigInteger bigKey = new BigInteger(codeSansDashes, 36);
        byte[] key = bigKey.GetBytes();
        return key;
    }
}

using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TalteLin;

/// <summary>
/// Les paliers : l'idée est toujours "tous les niveaux du dessous, plus quelque chose en plus".
/// </summary>
public enum Formule { Gratuit = 0, Essentiel = 1, Complet = 2, Premium = 3 }

/// <summary>
/// Décode et vérifie une clé d'activation TalteLin.
///
/// Le PC n'a JAMAIS la clé privée : il ne peut que VÉRIFIER la signature.
/// Sans clé (ou avec une clé bidon), il reste gratuit. Personne ne peut "fabriquer"
/// une clé applicative Premium sans avoir la clé privée du magasin.
///
/// Clé au format :   BPC1-XXXXX-XXXXX-XXXXX...
/// </summary>
public static class LicenceCodec
{
    /// <summary>La clé PUBLIQUE. Publiable sans risque.</summary>
    public const string ClePublique = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAED9l8DQz5ajPT1oIo3Z1nvOnH5gEaBvLTFExMW/RzTQ+ZShQHhXVzEItmHPhcuWEOxncOZ+yJit3Y4DSeXrpPaw==";
    public const string Prefixe = "BPC1";
    /// <summary>
    /// Day offsets from Origine are stored in a ushort, so 65535 days is the last date a key can
    /// hold.
    /// </summary>
    static readonly DateTime Origine = new(2026, 1, 1);              // les dates tiennent sur 2 octets
    /// <summary>
    /// This is the highest encodable date. Jours clamps anything later to it, so every such date
    /// reads back as lifetime assistance.
    /// </summary>
    public static readonly DateTime AssistanceAVie = Origine.AddDays(65535);

    /// <summary>
    /// Byte layout: [0] version, [1] Formule, [2..3] issue day, [4..5] assistance day, [6..9]
    /// number.
    /// </summary>
    const int TailleDonnees = 10;                                    // 1 version + 1 formule + 2 + 2 + 4
    const int TailleSignature = 64;                                  // ECDSA P-256 : 32 octets de R + 32 de S
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";       // Base32 RFC 4648 : pas de ambigus, tout en majuscules

    /// <summary>
    /// Splits the Base32 text into groups of five after the prefix. 74 bytes give 119 characters:
    /// 23 groups of five and a last group of four.
    /// </summary>
    public static string Formater(byte[] brut)
    {
        string c = Base32(brut);
        var s = new StringBuilder(Prefixe);
        for (int i = 0; i < c.Length; i += 5) s.Append('-').Append(c, i, Math.Min(5, c.Length - i));
        return s.ToString();
    }

    public static byte[] Donnees(Formule f, DateTime emise, DateTime? assistanceJusquau, uint numero)
    {
        var d = new byte[TailleDonnees];
        // Verifier rejects any key whose first byte is not 1.
        d[0] = 1;                                    // version du format
        d[1] = (byte)f;
        // BitConverter is used both ways, so byte order matches between Donnees and Verifier on
        // the same platform.
        BitConverter.GetBytes(Jours(emise)).CopyTo(d, 2);
        // Zero means no assistance. An assistance date on or before Origine also clamps to zero
        // and reads back as none.
        BitConverter.GetBytes(assistanceJusquau is { } a ? Jours(a) : (ushort)0).CopyTo(d, 4);
        BitConverter.GetBytes(numero).CopyTo(d, 6);
        return d;
    }

    static ushort Jours(DateTime d) => (ushort)Math.Clamp((d.Date - Origine).TotalDays, 0, 65535);

    /// <summary>Retourne les infos de la clé, ou null si elle est invalide.</summary>
    public static Licence? Verifier(string saisie)
    {
        try
        {
            // nombre de caractères variable : seule l'alphabet est imposée
            string epure = new string((saisie ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (!epure.StartsWith(Prefixe)) return null;

            byte[]? brut = DeBase32(epure[Prefixe.Length..]);
            // The signature covers only the ten data bytes, and only exactly 74 decoded bytes are
            // accepted.
            if (brut == null || brut.Length != TailleDonnees + TailleSignature) return null;

            var données   = brut[..TailleDonnees];
            var signature = brut[TailleDonnees..];

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ClePublique), out _);
            if (!ecdsa.VerifyData(données, signature, HashAlgorithmName.SHA256)) return null;

            // This runs after the signature check, and Gratuit is never granted by a key.
            if (données[0] != 1 || données[1] is < 1 or > 3) return null;

            ushort asJours = BitConverter.ToUInt16(données, 4);
            return new Licence
            {
                Formule            = (Formule)données[1],
                Emise              = Origine.AddDays(BitConverter.ToUInt16(données, 2)),
                AssistanceJusquau  = asJours == 0 ? (DateTime?)null : Origine.AddDays(asJours),
                Numero             = BitConverter.ToUInt32(données, 6),
                Cle                = Formater(brut),
            };
        }
        catch { return null; }   // une clé mal formée ne doit jamais faire planter le programme
    }

    static string Base32(byte[] data)
    {
        var s = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            // Masking after each byte keeps fewer than five bits in buffer, so the shift never
            // overflows an int.
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5) { s.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            buffer &= (1 << bits) - 1;
        }
        // The final partial group is padded with zero bits, and no '=' padding is emitted.
        if (bits > 0) s.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return s.ToString();
    }

    static byte[]? DeBase32(string s)
    {
        var sortie = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in s)
        {
            int v = Alphabet.IndexOf(c);
            if (v < 0) return null;
            buffer = (buffer << 5) | v; bits += 5;
            // Leftover bits below eight are dropped: 119 characters give 595 bits, which is 74
            // bytes plus 3 ignored bits.
            if (bits >= 8) { sortie.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
            buffer &= (1 << bits) - 1;
        }
        return sortie.ToArray();
    }
}

public class Licence
{
    public Formule  Formule           { get; init; }
    public DateTime Emise             { get; init; }
    public DateTime? AssistanceJusquau{ get; init; }
    public uint     Numero            { get; init; }
    public string   Cle               { get; init; }

    public static Licence Gratuite => new() { Formule = Formule.Gratuit };

    /// <summary>Vrai si cette formule comprend au moins <paramref name="f"/>.</summary>
    public bool Inclut(Formule f) => Formule >= f;   // les paliers s'emboîtent dans l'ordre : Premium ⊇ Complet ⊇ Essentiel ⊇ Gratuit
    /// <summary>
    /// This compares against today's date, so assistance stays active through its last day.
    /// </summary>
    public bool AssistanceActive => AssistanceJusquau is { } d && DateTime.Today <= d;
    public bool AssistanceAVie   => AssistanceJusquau is { } d && d >= LicenceCodec.AssistanceAVie;
    /// <summary>
    /// Numbers above 999999 keep all their digits.
    /// </summary>
    public string NumeroTexte    => Numero.ToString("000000");   // "n° 000147" — un vrai numéro se lit, avec les zéros
    /// <summary>
    /// Any value other than the three paid tiers, including Gratuit, shows as "Gratuite".
    /// </summary>
    public static string Nom(Formule f) => f switch
    {
        Formule.Essentiel => "Essentiel",
        Formule.Complet   => "Complet",
        Formule.Premium   => "Premium",
        _                 => "Gratuite",
    };

    /// <summary>Un emplacement commun à tous les utilisateurs : la licence vaut pour toute la machine.</summary>
    public static string Dossier => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalteLin");

    static string Fichier => Path.Combine(Dossier, "licence.txt");

    /// <summary>Lit la licence enregistrée ; Gratuite s'il n'y en a pas (ou si elle a été altérée).</summary>
    public static Licence Charger()
    {
        try
        {
            if (!File.Exists(Fichier)) return Gratuite;
            // Une clé qui ne vérifie plus (fichier trafiqué, ancien format...) = on repart gratuit.
            return LicenceCodec.Verifier(File.ReadAllText(Fichier)) ?? Gratuite;
        }
        catch { return Gratuite; }
    }

    /// <summary>
    /// Unlike Charger and Retirer, errors from creating the folder or writing the file propagate to
    /// the caller.
    /// </summary>
    public void Enregistrer()
    {
        Directory.CreateDirectory(Dossier);
        File.WriteAllText(Fichier, Cle);
    }

    public static void Retirer()
    {
        // File.Delete does not fail on a missing file, and any other failure is ignored.
        try { File.Delete(Fichier); } catch { }
    }
}

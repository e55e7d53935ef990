using System.Buffers.Binary;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TalteLin;

/// <summary>
/// Lecture du volume NTFS en accès « brut » : on relit la table des fichiers
/// (Master File Table, MFT) sans passer par la couche Fichiers de Windows.
///
/// Un fichier effacé reste décrit dans la MFT tant que son enregistrement
/// n'a pas été réutilisé : on y retrouve son nom, sa taille et ses clusters.
/// </summary>
public sealed class Ntfs : IDisposable
{
    /// <summary>
    /// Root-directory record number in the MFT.
    /// </summary>
    public const uint RacineNum = 5;

    private readonly SafeFileHandle h;
    public int TailleSecteur;
    public int TailleCluster;
    public int TailleEnreg;
    private long totalClusters;
    /// <summary>
    /// The MFT's own runs as (starting cluster, cluster count), in file order.
    /// </summary>
    private List<(long lcn, long clusters)> mft = new();
    private long tailleMft;

    private Ntfs(SafeFileHandle h) => this.h = h;

    public void Dispose() => h.Dispose();

    /// <summary>Tampon épinglé et aligné sur 4 Ko, pour la lecture directe du volume.</summary>
    public static Memory<byte> Tampon(int taille, out byte[] tableau)
    {
        // Pinned so the address cannot move. The extra 4096 bytes leave room to shift the start up
        // to the next 4 KiB boundary.
        tableau = GC.AllocateUninitializedArray<byte>(taille + 4096, pinned: true);
        long deb = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(tableau, 0).ToInt64();
        // Address remainder 16 gives a shift of 4080. An already aligned address gives 0 because
        // of the outer modulo.
        long decale = (4096 - deb % 4096) % 4096;
        return tableau.AsMemory((int)decale, taille);
    }

    public void Lire(long position, Span<byte> dest)
    {
        int lus = 0;
        while (lus < dest.Length)
        {
            // A read may return fewer bytes than asked, so it loops. Zero bytes means the end of
            // the volume.
            int n = RandomAccess.Read(h, dest[lus..], position + lus);
            if (n <= 0) throw new IOException("Lecture du disque interrompue.");
            lus += n;
        }
    }

    public static Ntfs Ouvrir(string lecteur)
    {
        // "C", "C:" and "C:\" all open \\.\C:.
        var volume = lecteur.TrimEnd('\\', ':');
        var h = File.OpenHandle(@"\\.\" + volume + ":", FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var n = new Ntfs(h);
        try
        {
            var boot = Tampon(4096, out _).Span;
            n.Lire(0, boot);
            // The OEM ID sits at offset 3 of the boot sector.
            if (Encoding.ASCII.GetString(boot.Slice(3, 4)) != "NTFS")
                throw new IOException("Ce disque n'est pas au format NTFS.");
            n.TailleSecteur = BinaryPrimitives.ReadUInt16LittleEndian(boot.Slice(11, 2));
            // Values above 128 encode a power of two as a negative byte: 0xF4 (244) gives 1 << 12
            // sectors.
            int spc = boot[13]; if (spc > 128) spc = 1 << (256 - spc);
            n.TailleCluster = n.TailleSecteur * spc;
            // The boot sector gives a sector count, so it is divided into clusters.
            n.totalClusters = BinaryPrimitives.ReadInt64LittleEndian(boot.Slice(40, 8)) / spc;
            long lcnMft = BinaryPrimitives.ReadInt64LittleEndian(boot.Slice(48, 8));
            sbyte cpr = (sbyte)boot[64];
            // Positive means clusters per record. Negative means 2^-n bytes: -10 gives 1024.
            n.TailleEnreg = cpr > 0 ? cpr * n.TailleCluster : 1 << -cpr;

            // L'enregistrement 0 de la MFT décrit la MFT elle-même (ses clusters peuvent être
            // dispersés sur plusieurs morceaux : il faut tout connaître pour tout lire).
            var buf = Tampon(Math.Max(n.TailleEnreg, n.TailleCluster), out _);
            n.Lire(lcnMft * n.TailleCluster, buf.Span);
            // A copy, because Analyser rewrites the fixup bytes in place.
            var me = n.Analyser(buf.Span[..n.TailleEnreg].ToArray(), 0)
                ?? throw new IOException("Table des fichiers illisible.");
            n.mft = me.Morceaux!.Select(x => (x.lcn, x.len)).ToList();
            n.tailleMft = me.Taille;
            return n;
        }
        catch { n.Dispose(); throw; }
    }

    /// <summary>Parcourt tous les enregistrements de la MFT. <c>action</c> reçoit chaque enregistrement lisible.</summary>
    public void Parcourir(Action<long, Entree> action, IProgress<double>? progres, CancellationToken stop)
    {
        // Records beyond the MFT's real data size are not visited, even if its clusters extend
        // further.
        long total = tailleMft / TailleEnreg;
        long num = 0;
        const int bloc = 4 << 20;                 // 4 Mo
        var buf = Tampon(bloc, out _);
        foreach (var (lcn, longueur) in mft)
        {
            long fin = longueur * TailleCluster;
            for (long off = 0; off < fin && num < total; off += bloc)
            {
                stop.ThrowIfCancellationRequested();
                // The last chunk of a run can be shorter than 4 MiB.
                int n = (int)Math.Min(bloc, fin - off);
                var morceau = buf.Span[..n];
                Lire(lcn * TailleCluster + off, morceau);
                var tableau = morceau.ToArray();
                // num keeps counting across runs, so it equals the MFT record number.
                for (int o = 0; o + TailleEnreg <= n && num < total; o += TailleEnreg, num++)
                {
                    var e = Analyser(tableau, o);
                    if (e != null) action(num, e);
                }
                // Max avoids a division by zero when the MFT size is zero.
                progres?.Report(100.0 * num / Math.Max(1, total));
            }
        }
    }

    /// <summary>
    /// Bitmap : 1 = le cluster est pris aujourd'hui dans le système de fichiers.
    /// Un fichier effacé dont les clusters sont encore à 0 dans ce bitmap peut donc encore être là.
    /// </summary>
    public byte[]? Bitmap()
    {
        try
        {
            // A byte offset in the MFT's logical stream. The loop finds which run holds it.
            long offMft = 6L * TailleEnreg;                      // enregistrement 6 = $Bitmap
            long c = 0;
            byte[]? rec = null;
            foreach (var (lcn, longueur) in mft)
            {
                long fin = longueur * TailleCluster;
                if (offMft < c + fin)
                {
                    long o = offMft - c;
                    long o0 = o / TailleCluster * TailleCluster;
                    // Reading from a cluster-aligned start with twice the unit covers the record
                    // even when it crosses a cluster boundary.
                    var buf = Tampon(Math.Max(TailleCluster, TailleEnreg) * 2, out _);
                    Lire(lcn * TailleCluster + o0, buf.Span);
                    rec = buf.Span.Slice((int)(o - o0), TailleEnreg).ToArray();
                    break;
                }
                c += fin;
            }
            var e = rec == null ? null : Analyser(rec, 0);
            if (e?.Morceaux == null) return null;

            // One bit per cluster, rounded up: 1,000,003 clusters need 125,001 bytes.
            var octets = new byte[(totalClusters + 7) / 8];
            int ecrit = 0;
            var tampon = Tampon(1 << 20, out _);
            foreach (var (lcn, longueur) in e.Morceaux)
            {
                long fin = longueur * TailleCluster;
                // Stops once the bitmap is full. Bytes past the last cluster are dropped.
                for (long off = 0; off < fin && ecrit < octets.Length; off += 1 << 20)
                {
                    int n = (int)Math.Min(1 << 20, fin - off);
                    Lire(lcn * TailleCluster + off, tampon.Span[..n]);
                    int copie = Math.Min(n, octets.Length - ecrit);
                    tampon.Span[..copie].CopyTo(octets.AsSpan(ecrit));
                    ecrit += copie;
                }
            }
            return octets;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null for a missing FILE signature, a failed fixup or an extension record. It changes
    /// b in place.
    /// </summary>
    private Entree? Analyser(byte[] b, int off)
    {
        if (b[off] != (byte)'F' || b[off + 1] != (byte)'I' || b[off + 2] != (byte)'L' || b[off + 3] != (byte)'E') return null;
        int usa = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(off + 4));
        int usaN = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(off + 6));
        // The update sequence array holds the check value followed by one saved pair of bytes per
        // sector.
        if (usaN < 2 || usa + usaN * 2 > TailleEnreg) return null;
        // Sector stride: a 1024-byte record with usaN 3 gives 512.
        int pas = TailleEnreg / (usaN - 1);
        for (int i = 1; i < usaN; i++)
        {
            // The last two bytes of each sector hold the check value.
            int fin = off + i * pas - 2;
            if (b[fin] != b[off + usa] || b[fin + 1] != b[off + usa + 1]) return null; // écriture coupée net
            b[fin] = b[off + usa + i * 2]; b[fin + 1] = b[off + usa + i * 2 + 1];      // remet l'octet qu'elle a pris
        }
        if (BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(off + 32)) != 0) return null; // pas un enregistrement de base
        int drapeaux = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(off + 22));
        var r = new Entree { EnUsage = (drapeaux & 1) != 0, Dossier = (drapeaux & 2) != 0 };
        // Offset of the first attribute, stored at record offset 20.
        int att = off + BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(off + 20));
        int fin2 = off + TailleEnreg;
        int sp = -1;
        bool donneesVues = false;
        while (att + 16 <= fin2)
        {
            uint typ = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(att));
            // End-of-attributes marker.
            if (typ == 0xFFFFFFFF) break;
            int l = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(att + 4));
            // A zero or overlong length would loop forever or read past the record, so parsing
            // stops.
            if (l <= 0 || att + l > fin2) break;
            bool nonRes = b[att + 8] != 0; int nomL = b[att + 9];
            if (typ == 0x30 && !nonRes)                 // nom (« $FILE_NAME ») : le nom le plus complet, sous-nom DOS écarté
            {
                int d = att + BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(att + 20));
                // Name length in UTF-16 characters at 64, namespace at 65. A name is replaced only
                // while none is kept yet or the kept one is namespace 2.
                int l2 = b[d + 64], sp2 = b[d + 65];
                if (d + 66 + l2 * 2 <= fin2 && (sp == -1 || sp == 2))
                {
                    // Only the low 48 bits are the parent's record number.
                    r.Parent = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(d)) & 0xFFFFFFFFFFFF;
                    r.Nom = Encoding.Unicode.GetString(b, d + 66, l2 * 2);
                    // An out-of-range FILETIME throws, and the date is then left null.
                    try { r.Modifie = DateTime.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(d + 16))); } catch { }
                    sp = sp2;
                }
            }
            else if (typ == 0x20) r.Incomplet = true;   // liste d'attributs hors de l'enregistrement : on ne la suit pas
            else if (typ == 0x80 && nomL == 0 && !donneesVues)  // flux des données (sans nom)
            {
                // Only the first unnamed data attribute is used.
                donneesVues = true;
                if (!nonRes)                            // résident : données dans l'enregistrement
                {
                    int lg = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(att + 16));
                    int d = att + BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(att + 20));
                    if (d + lg <= fin2) { r.Resident = b.AsSpan(d, lg).ToArray(); r.Taille = lg; }
                }
                else
                {
                    // A non-zero starting VCN means this attribute does not begin the file.
                    if (BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(att + 16)) != 0) { r.Incomplet = true; }
                    // The real data size sits at attribute offset 48.
                    r.Taille = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(att + 48));
                    r.Morceaux = Morceaux(b, att + BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(att + 32)), att + l);
                    if (r.Morceaux == null) r.Incomplet = true;
                }
            }
            att += l;
        }
        // Donnée résidente (MFT) : le fichier est complet même sans liste de morceaux.
        if (r.Resident != null && r.Morceaux == null) r.Incomplet = false;
        else if (!donneesVues && !r.Dossier) r.Incomplet = true;
        return r;
    }

    /// <summary>Liste de morceaux (« data runs ») : suite de [lcn, longueur].</summary>
    private static List<(long lcn, long len)>? Morceaux(byte[] b, int p, int fin)
    {
        var res = new List<(long, long)>();
        long lcn = 0;
        while (p < fin && b[p] != 0)
        {
            // Header byte: the low nibble is the size of the length field, the high nibble the
            // size of the offset field.
            int lenL = b[p] & 15, offL = b[p] >> 4;
            // A malformed run makes the whole list null rather than partial.
            if (lenL == 0 || lenL > 8 || offL > 8 || p + 1 + lenL + offL > fin) return null;
            long len = 0; for (int i = 0; i < lenL; i++) len |= (long)b[p + 1 + i] << (8 * i);
            if (offL == 0) res.Add((-1, len));           // trou : zéros, pas lu
            else
            {
                long decal = 0;
                for (int i = 0; i < offL; i++) decal |= (long)b[p + 1 + lenL + i] << (8 * i);
                // Sign-extends from the last offset byte: a single byte 0xFF gives -1.
                if ((b[p + lenL + offL] & 128) != 0) decal |= -1L << (8 * offL);
                // Each offset is relative to the previous run's starting cluster.
                lcn += decal; res.Add((lcn, len));
            }
            p += 1 + lenL + offL;
        }
        return res;
    }

    public class Entree
    {
        public bool EnUsage, Dossier;
        public bool Incomplet;        // attributs éparpillés hors de l'enregistrement : non pris en compte
        public long Parent, Taille;
        public string? Nom;
        public DateTime? Modifie;
        public List<(long lcn, long len)>? Morceaux;
        public byte[]? Resident;
    }
}

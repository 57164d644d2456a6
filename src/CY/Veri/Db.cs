using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri
{
    /// <summary>
    /// SQLite veritabanı. SQL'deki her "?" (tırnak ve ters tırnak dışında) sırayla @p0, @p1, ...
    /// adlı parametreye çevrilir; değerler sırayla bağlanır. Tek açık bağlantı; Islem iç içe
    /// çağrılırsa dıştaki işleme katılır.
    /// </summary>
    public sealed class Db : IDisposable
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly SqliteConnection _baglanti;
        SqliteTransaction? _islem;
        int _noktaSayac;

        public string DosyaYolu { get; }

        /// <summary>Açık bağlantı (ileri kullanım için; komutlar için Db üyelerini kullanın).</summary>
        public SqliteConnection Baglanti => _baglanti;

        /// <summary>Bir işlem (transaction) açık mı.</summary>
        public bool IslemVar => _islem is not null;

        public Db(string dosyaYolu)
        {
            DosyaYolu = dosyaYolu;
            if (dosyaYolu != ":memory:" && !dosyaYolu.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                var klasor = Path.GetDirectoryName(Path.GetFullPath(dosyaYolu));
                if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
            }
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = dosyaYolu,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
                ForeignKeys = false,
            };
            _baglanti = new SqliteConnection(csb.ToString());
            _baglanti.Open();
            using var k = _baglanti.CreateCommand();
            k.CommandText = "PRAGMA busy_timeout = 5000";
            k.ExecuteNonQuery();
        }

        public void Dispose()
        {
            _islem?.Dispose();
            _islem = null;
            _baglanti.Dispose();
        }

        // ---------------------------------------------------------------- sorgular

        /// <summary>İlk satır ya da null.</summary>
        public Kayit? Satir(string sql, params object?[] p) => SatirCalistir(sql, Duzle(p));
        public Kayit? Satir(string sql, IEnumerable<object?> p) => SatirCalistir(sql, Duzle(p));

        /// <summary>Tüm satırlar.</summary>
        public List<Kayit> Satirlar(string sql, params object?[] p) => SatirlarCalistir(sql, Duzle(p));
        public List<Kayit> Satirlar(string sql, IEnumerable<object?> p) => SatirlarCalistir(sql, Duzle(p));

        /// <summary>İlk satırın ilk sütunu tam sayı olarak; satır yok ya da NULL ise 0.</summary>
        public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, Duzle(p)));
        public long DegerTam(string sql, IEnumerable<object?> p) => Cevir.Tam(Deger(sql, Duzle(p)));

        /// <summary>İlk satırın ilk sütunu ondalık olarak; satır yok ya da NULL ise 0.</summary>
        public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, Duzle(p)));
        public decimal DegerOndalik(string sql, IEnumerable<object?> p) => Cevir.Ondalik(Deger(sql, Duzle(p)));

        /// <summary>İlk satırın ilk sütunu metin olarak; satır yok ya da NULL ise null.</summary>
        public string? DegerMetin(string sql, params object?[] p) => Deger(sql, Duzle(p)) is { } v ? Cevir.Metin(v) : null;
        public string? DegerMetin(string sql, IEnumerable<object?> p) => Deger(sql, Duzle(p)) is { } v ? Cevir.Metin(v) : null;

        /// <summary>İlk sütunun tüm değerleri tam sayı olarak (NULL'lar atlanır).</summary>
        public List<long> KolonTam(string sql, params object?[] p) => KolonTamCalistir(sql, Duzle(p));
        public List<long> KolonTam(string sql, IEnumerable<object?> p) => KolonTamCalistir(sql, Duzle(p));

        /// <summary>Komutu çalıştırır; etkilenen satır sayısı.</summary>
        public int Sorgu(string sql, params object?[] p) => SorguCalistir(sql, Duzle(p));
        public int Sorgu(string sql, IEnumerable<object?> p) => SorguCalistir(sql, Duzle(p));

        /// <summary>Son eklenen satırın kimliği (last_insert_rowid).</summary>
        public long SonEklenenId() => Cevir.Tam(Deger("SELECT last_insert_rowid()", new List<object?>()));

        /// <summary>Tablonun sütun adları (tablo yoksa boş liste).</summary>
        public List<string> Kolonlar(string tablo)
        {
            var l = new List<string>();
            using var k = Komut("SELECT name FROM pragma_table_info(?)", new List<object?> { tablo });
            using var r = k.ExecuteReader();
            while (r.Read()) l.Add(r.GetString(0));
            return l;
        }

        /// <summary>Tablo var mı.</summary>
        public bool TabloVar(string tablo)
            => DegerTam("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?", tablo) > 0;

        // ---------------------------------------------------------------- işlemler

        /// <summary>Gövdeyi tek işlemde çalıştırır; hata olursa geri alır ve hatayı yeniden fırlatır. İç içe çağrı dıştakine katılır.</summary>
        public void Islem(Action govde)
        {
            ArgumentNullException.ThrowIfNull(govde);
            Islem<object?>(() => { govde(); return null; });
        }

        /// <summary>Gövdeyi tek işlemde çalıştırır ve değerini döndürür.</summary>
        public T Islem<T>(Func<T> govde)
        {
            ArgumentNullException.ThrowIfNull(govde);
            if (_islem is not null) return govde();
            _islem = _baglanti.BeginTransaction();
            try
            {
                var sonuc = govde();
                _islem.Commit();
                return sonuc;
            }
            catch
            {
                try { _islem.Rollback(); } catch (Exception) { /* the original error matters */ }
                throw;
            }
            finally
            {
                _islem.Dispose();
                _islem = null;
            }
        }

        /// <summary>
        /// Kayıt noktası (SAVEPOINT): gövde hata verirse yalnız kendi yazdıklarını geri alır ve hatayı
        /// yeniden fırlatır. İşlem içinde ya da dışında çalışır.
        /// </summary>
        public void KayitNoktasi(Action govde)
        {
            ArgumentNullException.ThrowIfNull(govde);
            // Outside a transaction the savepoint is a transaction of its own.
            if (_islem is null) { Islem(govde); return; }
            var islem = _islem;
            var ad = "kn" + (++_noktaSayac).ToString(Inv);
            islem.Save(ad);
            try
            {
                govde();
            }
            catch
            {
                try { islem.Rollback(ad); islem.Release(ad); }
                catch (Exception) { /* the original error matters */ }
                throw;
            }
            islem.Release(ad);
        }

        // ---------------------------------------------------------------- iç işler

        Kayit? SatirCalistir(string sql, List<object?> p)
        {
            using var k = Komut(sql, p);
            using var r = k.ExecuteReader();
            return r.Read() ? SatirOku(r) : null;
        }

        List<Kayit> SatirlarCalistir(string sql, List<object?> p)
        {
            var l = new List<Kayit>();
            using var k = Komut(sql, p);
            using var r = k.ExecuteReader();
            while (r.Read()) l.Add(SatirOku(r));
            return l;
        }

        List<long> KolonTamCalistir(string sql, List<object?> p)
        {
            var l = new List<long>();
            using var k = Komut(sql, p);
            using var r = k.ExecuteReader();
            while (r.Read())
            {
                var d = Oku(r, 0);
                if (d is not null) l.Add(Cevir.Tam(d));
            }
            return l;
        }

        int SorguCalistir(string sql, List<object?> p)
        {
            using var k = Komut(sql, p);
            return k.ExecuteNonQuery();
        }

        object? Deger(string sql, List<object?> p)
        {
            using var k = Komut(sql, p);
            using var r = k.ExecuteReader();
            return r.Read() && r.FieldCount > 0 ? Oku(r, 0) : null;
        }

        static Kayit SatirOku(SqliteDataReader r)
        {
            var k = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) k[r.GetName(i)] = Oku(r, i);
            return k;
        }

        /// <summary>INTEGER → long, REAL → double, TEXT → string, BLOB → byte[], NULL → null.</summary>
        static object? Oku(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return null;
            var v = r.GetValue(i);
            return v is DBNull ? null : v;
        }

        SqliteCommand Komut(string sql, List<object?> p)
        {
            var k = _baglanti.CreateCommand();
            k.Transaction = _islem;
            var (metin, adet) = Yerlestir(sql);
            k.CommandText = metin;
            // A single list/array argument is spread over the placeholders.
            if (p.Count == 1 && ListeMi(p[0]))
            {
                var ic = ((IEnumerable)p[0]!).Cast<object?>().ToList();
                if (adet != 1 || ic.Count == 1) p = ic;
            }
            if (adet != p.Count)
            {
                k.Dispose();
                throw new ArgumentException($"SQL {adet} parametre bekliyor, {p.Count} değer verildi: {sql}");
            }
            for (int i = 0; i < p.Count; i++)
                k.Parameters.AddWithValue("@p" + i.ToString(Inv), DbDegeri(p[i]));
            return k;
        }

        /// <summary>Parametre listesi (null dizi tek bir NULL değerdir).</summary>
        static List<object?> Duzle(IEnumerable<object?>? p) => p is null ? new List<object?> { null } : p.ToList();

        static bool ListeMi(object? v) => v is IEnumerable && v is not string && v is not byte[];

        /// <summary>"?" yer tutucularını (tırnak, çift tırnak, ters tırnak ve yorum dışında) @p0.. yapar.</summary>
        public static (string Sql, int Adet) Yerlestir(string sql)
        {
            var sb = new StringBuilder(sql.Length + 16);
            int adet = 0;
            char? tirnak = null;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (tirnak is not null)
                {
                    sb.Append(c);
                    if (c == tirnak)
                    {
                        // Doubled quote inside a quoted text stays in the quote.
                        if (i + 1 < sql.Length && sql[i + 1] == tirnak) { sb.Append(sql[++i]); continue; }
                        tirnak = null;
                    }
                    continue;
                }
                if (c is '\'' or '"' or '`') { tirnak = c; sb.Append(c); continue; }
                if (c == '[') { tirnak = ']'; sb.Append(c); continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    int son = sql.IndexOf('\n', i);
                    if (son < 0) son = sql.Length - 1;
                    sb.Append(sql, i, son - i + 1); i = son; continue;
                }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int son = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    son = son < 0 ? sql.Length - 1 : son + 1;
                    sb.Append(sql, i, son - i + 1); i = son; continue;
                }
                if (c == '?')
                {
                    sb.Append("@p").Append(adet.ToString(Inv));
                    adet++;
                    continue;
                }
                sb.Append(c);
            }
            return (sb.ToString(), adet);
        }

        /// <summary>bool → 0/1, DateTime → "yyyy-MM-dd HH:mm:ss", enum → metin, null → DBNull.</summary>
        static object DbDegeri(object? v) => v switch
        {
            null or DBNull => DBNull.Value,
            bool b => b ? 1L : 0L,
            DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            DateOnly d => d.ToString("yyyy-MM-dd", Inv),
            DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            TimeSpan s => s.ToString(@"hh\:mm\:ss", Inv),
            Enum e => e.ToString(),
            int i => (long)i,
            short s => (long)s,
            byte by => (long)by,
            uint ui => (long)ui,
            sbyte sb => (long)sb,
            ushort us => (long)us,
            decimal m => (double)m,
            float f => (double)f,
            char ch => ch.ToString(),
            string or long or double or byte[] => v,
            Guid g => g.ToString(),
            IEnumerable liste => string.Join(",", liste.Cast<object?>().Select(Cevir.Metin)),
            _ => Convert.ToString(v, Inv) ?? ""
        };
    }
}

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

        public Db(string dosyaYolu)
        {
            _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosyaYolu, Pooling = false }.ToString());
            _baglanti.Open();
        }

        public void Dispose() => _baglanti.Dispose();

        // ---------------------------------------------------------------- sorgular

        /// <summary>İlk satır ya da null.</summary>
        public Kayit? Satir(string sql, params object?[] p) => SatirlarOku(sql, p, 1).FirstOrDefault();

        /// <summary>Tüm satırlar.</summary>
        public List<Kayit> Satirlar(string sql, params object?[] p) => SatirlarOku(sql, p, int.MaxValue);

        List<Kayit> SatirlarOku(string sql, object?[] p, int sinir)
        {
            var l = new List<Kayit>();
            using var k = Komut(sql, p);
            using var r = k.ExecuteReader();
            while (l.Count < sinir && r.Read())
            {
                var satir = new Kayit();
                for (int i = 0; i < r.FieldCount; i++) satir[r.GetName(i)] = Oku(r, i);
                l.Add(satir);
            }
            return l;
        }

        /// <summary>İlk satırın ilk sütunu tam sayı olarak; satır yok ya da NULL ise 0.</summary>
        public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));

        /// <summary>İlk satırın ilk sütunu ondalık olarak; satır yok ya da NULL ise 0.</summary>
        public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

        /// <summary>İlk satırın ilk sütunu metin olarak; satır yok ya da NULL ise null.</summary>
        public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } v ? Cevir.Metin(v) : null;

        /// <summary>İlk sütunun tüm değerleri tam sayı olarak (NULL'lar atlanır).</summary>
        public List<long> KolonTam(string sql, params object?[] p)
        {
            var l = new List<long>();
            using var k = Komut(sql, p);
            using var r = k.ExecuteReader();
            while (r.Read())
                if (Oku(r, 0) is { } d) l.Add(Cevir.Tam(d));
            return l;
        }

        /// <summary>Komutu çalıştırır; etkilenen satır sayısı.</summary>
        public int Sorgu(string sql, params object?[] p)
        {
            using var k = Komut(sql, p);
            return k.ExecuteNonQuery();
        }

        /// <summary>Son eklenen satırın kimliği (last_insert_rowid).</summary>
        public long SonEklenenId() => DegerTam("SELECT last_insert_rowid()");

        /// <summary>Tablonun sütun adları (tablo yoksa boş liste).</summary>
        public List<string> Kolonlar(string tablo) =>
            Satirlar("SELECT name FROM pragma_table_info(?)", tablo).Select(k => k.Metin("name")).ToList();

        // ---------------------------------------------------------------- işlemler

        /// <summary>Gövdeyi tek işlemde çalıştırır; hata olursa geri alır ve hatayı yeniden fırlatır. İç içe çağrı dıştakine katılır.</summary>
        public void Islem(Action govde) => Islem<object?>(() => { govde(); return null; });

        /// <summary>Gövdeyi tek işlemde çalıştırır ve değerini döndürür.</summary>
        public T Islem<T>(Func<T> govde)
        {
            if (_islem is not null) return govde();
            _islem = _baglanti.BeginTransaction();
            try
            {
                var sonuc = govde();
                _islem.Commit();
                return sonuc;
            }
            finally
            {
                // an uncommitted transaction is rolled back when disposed
                _islem.Dispose();
                _islem = null;
            }
        }

        /// <summary>
        /// Kayıt noktası: gövde hata verirse yalnız kendi yazdıklarını geri alır ve hatayı yeniden
        /// fırlatır. Programın tek çağıranı işlem dışındadır; orada kendi işlemidir.
        /// </summary>
        public void KayitNoktasi(Action govde) => Islem(govde);

        // ---------------------------------------------------------------- iç işler

        object? Deger(string sql, object?[] p)
        {
            using var k = Komut(sql, p);
            using var r = k.ExecuteReader();
            return r.Read() ? Oku(r, 0) : null;
        }

        /// <summary>INTEGER → long, REAL → double, TEXT → string, BLOB → byte[], NULL → null.</summary>
        static object? Oku(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetValue(i);

        SqliteCommand Komut(string sql, object?[] dizi)
        {
            var k = _baglanti.CreateCommand();
            k.Transaction = _islem;
            var (metin, adet) = Yerlestir(sql);
            k.CommandText = metin;
            var p = dizi.ToList();
            // A single list/array argument is spread over the placeholders.
            if (p.Count == 1 && p[0] is IEnumerable liste && p[0] is not string and not byte[])
            {
                var ic = liste.Cast<object?>().ToList();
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

        /// <summary>"?" yer tutucularını (tırnak, çift tırnak ve ters tırnak dışında) @p0.. yapar.</summary>
        static (string Sql, int Adet) Yerlestir(string sql)
        {
            var sb = new StringBuilder(sql.Length + 16);
            int adet = 0;
            char? tirnak = null;
            foreach (var c in sql)
            {
                // a doubled quote inside a quoted text closes and reopens it, which keeps the count right
                if (tirnak is not null) { if (c == tirnak) tirnak = null; }
                else if (c is '\'' or '"' or '`') tirnak = c;
                else if (c == '?') { sb.Append("@p").Append((adet++).ToString(Inv)); continue; }
                sb.Append(c);
            }
            return (sb.ToString(), adet);
        }

        /// <summary>DateTime → "yyyy-MM-dd HH:mm:ss", decimal → REAL, list → comma text, null → DBNull.</summary>
        static object DbDegeri(object? v) => v switch
        {
            null => DBNull.Value,
            DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            decimal m => (double)m,
            IEnumerable liste and not string and not byte[] => string.Join(",", liste.Cast<object?>().Select(Cevir.Metin)),
            _ => v,
        };
    }
}

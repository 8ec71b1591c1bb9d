/*
 * Reads price-lookup data from a MySQL database and gates the program behind a signed registration
 * code or a seven-day trial. Callers get an open connection from Database.Open and pass it to
 * Settings, Search and GetImageCached. The trial helpers open their own connections. Search runs
 * up to three passes and probes once per server which optional columns exist, so older schemas
 * still answer. Explain turns connection failures into Spanish text with Chinese in parentheses.
 * License checks an ECDSA P-256 token tied to this machine, caches it in a file, polls an
 * activation URL for new tokens, and keeps the trial start date in both a file and a database
 * table.
 */
namespace WelnoVio
{
    // 店名 / 货币 / 模式
    public sealed class StoreSettings
    {
        /// <summary>
        /// Defaults remain whenever the hipospda row is missing or unreadable, because Settings
        /// only overwrites a field after reading a value for it.
        /// </summary>
        public string Tienda = "HIPER PEKIN";    // 店名
        /// <summary>
        /// Settings replaces this with Sym's result; as Sym is written, every code yields "$".
        /// </summary>
        public string Billete = "$";              // 金额符号
        /// <summary>
        /// Stored as the trimmed text of the ventamode column, without parsing.
        /// </summary>
        public string Ventamode = "1";            // 模式
    }

    // 一件商品
    public sealed class Item
    {
        /// <summary>
        /// Query fills Id and Barra as trimmed strings, empty when the column is NULL; Search drops
        /// rows whose Id is empty.
        /// </summary>
        public string Id { get; set; } = "";
        public string Barra { get; set; } = "";
        public string NombreES { get; set; } = "";
        public string NombreCN { get; set; } = "";
        /// <summary>
        /// Detalle, Mayor and Oferta come from columns 5 to 7 through D, so NULL becomes 0.
        /// </summary>
        public decimal Detalle { get; set; }
        public decimal Mayor { get; set; }
        public decimal Oferta { get; set; }
        /// <summary>
        /// True only when the Oferta column's text is exactly "1".
        /// </summary>
        public bool OfertaOn { get; set; }
        public bool TieneFoto { get; set; }     // 有图 (DibujoID 非 0)
        /// <summary>
        /// Spanish class name, falling back to the Chinese one when the Spanish is empty or the
        /// LEFT JOIN found no class row.
        /// </summary>
        public string Clase { get; set; } = "";
        /// <summary>
        /// Query falls back to CantidadPorUnidad when MayoreoQty is zero or absent.
        /// </summary>
        public decimal MayoreoQty { get; set; }  // mayoreo 起订量 (旧库没有列就是 0)
    }

    // 查询层 (MySqlConnector)。表名小写 + a./c. 前缀。
    public static class Database
    {
        // 数据库地址: 内建预设, 可在运行时改
        public static string ConnStr { get; set; } =
            "Server=127.0.0.1;Port=3306;Database=dornetra;Uid=price_user;Pwd=CHANGE_ME;" +
            "AllowPublicKeyRetrieval=true;CharacterSet=utf8mb4;ConvertZeroDateTime=True;" +
            // 连不上/超时 别卡 30 秒: 连接 5 秒超时, 查询 15 秒超时
            Timeouts;
        /// <summary>
        /// Being const, Timeouts is inlined, so the ConnStr initialiser above can use it even though
        /// it is declared later.
        /// </summary>
        public const string Timeouts = "Connection Timeout=5;Default Command Timeout=15;";

        // 商品字段 (含图片ID / 类别名)
        private const string Fields =
            "a.ArticuloID, a.CodigoBarra, a.NombreES, a.NombreCN, a.Descripcion, " +
            "a.PrecioDetalle, a.PrecioMayor, a.PrecioOferta, a.Oferta, a.DibujoID, " +
            "c.NombreES AS claseES, c.NombreCN AS claseCN";

        // 基础商品 FROM: 商品 + 分类
        private const string BaseFrom =
            " FROM articulo a LEFT JOIN articuloclase c ON c.ClaseID = a.ClaseID ";

        // 旧库可能没有 MultiCodigo / MayoreoQty / CantidadPorUnidad 这些列。
        // 逐列探查缓存: 有就用, 没有就退化成空值, 避免「旧库搜索彻底失败」。
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,bool> _cols
            = new System.Collections.Concurrent.ConcurrentDictionary<string,bool>();
        /// <summary>
        /// Memoises HasColDb per server, table and column. The key includes ConnStr, so changing
        /// the connection at runtime probes again instead of reusing another database's answer. A
        /// failed probe is cached as false as well.
        /// </summary>
        private static bool HasCol(MySqlConnector.MySqlConnection c, string table, string col)
        {
            string k = ConnStr + "|" + table + "|" + col;
            bool v;
            if (_cols.TryGetValue(k, out v)) return v;
            bool r = HasColDb(c, table, col);
            _cols[k] = r;
            return r;
        }
        private static bool HasColDb(MySqlConnector.MySqlConnection c, string table, string col)
        {
            // Any error, such as missing rights on information_schema, counts as the column being
            // absent.
            try
            {
                // DATABASE() limits the count to the schema named in the connection string.
                using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand(
                    "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() " +
                    "AND TABLE_NAME=@t AND COLUMN_NAME=@c", c))
                {
                    cmd.Parameters.AddWithValue("@t", table);
                    cmd.Parameters.AddWithValue("@c", col);
                    return System.Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            catch { return false; }
        }
        private static string FieldsFor(MySqlConnector.MySqlConnection c)
        {
            // Appends two trailing columns and puts a literal 0 in place of an absent one. The
            // select list therefore always has 14 columns, and Query's indexes 12 and 13 stay
            // valid on old schemas.
            return
                Fields + ", " +
                (HasCol(c, "articulo", "MayoreoQty") ? "a.MayoreoQty" : "0") + ", " +
                (HasCol(c, "articulo", "CantidadPorUnidad") ? "a.CantidadPorUnidad" : "0");
        }

        /// <summary>
        /// Returns an already open connection that the caller owns and must dispose. Failures
        /// throw, with the 5-second connect timeout from Timeouts, and Explain can translate them.
        /// </summary>
        public static MySqlConnector.MySqlConnection Open()
        {
            MySqlConnector.MySqlConnection c = new MySqlConnector.MySqlConnection(ConnStr);
            c.Open();
            return c;
        }
        public static StoreSettings Settings(MySqlConnector.MySqlConnection c)
        {
            StoreSettings s = new StoreSettings();
            // The symbol is set before the query, so it is filled even when the read below fails.
            s.Billete = Sym("2");
            // 读 hipospda 的店名/币种/模式; 缺列或出错就保留默认值
            try
            {
                // Only the first row is used. If the table or a column is missing, the exception
                // lands in the catch and the defaults stay.
                using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand(
                    "SELECT tiendaname, billete, ventamode FROM hipospda LIMIT 1", c))
                using (MySqlConnector.MySqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        if (!r.IsDBNull(0) && r.GetString(0).Length > 0) s.Tienda = r.GetString(0).Trim();
                        // The stored value is treated as a code and mapped through Sym rather than
                        // shown as-is.
                        if (!r.IsDBNull(1)) s.Billete = Sym(r.GetValue(1).ToString().Trim());
                        if (!r.IsDBNull(2)) s.Ventamode = r.GetValue(2).ToString().Trim();
                    }
                }
            }
            catch { /* 缺列就保留默认值, 不让整个桌面挂掉 */ }
            return s;
        }
        private static string Sym(string code)
        {
            // Maps a currency code to its symbol; both the "1" case and the default return "$".
            switch (code) { case "1": return "$"; default: return "$"; }
        }

        // 搜索: 号码 / 条码(含多条码) / 名称
        public static System.Collections.Generic.List<Item> Search(
            MySqlConnector.MySqlConnection c, string q, int limit = 30)
        {
            // Empty or whitespace input returns an empty list without touching the database.
            // Otherwise the passes share one result list and a set of seen Ids, and each pass asks
            // only for the room left, so the total stays within limit. Example with limit 30: the
            // exact pass finds 1 row, the contains pass asks for 29 and finds 4, and the name pass
            // asks for 25.
            q = (q ?? "").Trim();
            var rows = new System.Collections.Generic.List<Item>();
            if (q.Length == 0) return rows;
            string fields = FieldsFor(c);
            // MultiCodigo holds extra barcodes separated by spaces or commas. Without the column,
            // the multi-barcode clauses are simply left out.
            bool hasMulti = HasCol(c, "articulo", "MultiCodigo");
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            System.Action<System.Collections.Generic.List<Item>> add = got =>
            {
                // An Id already seen in an earlier pass is not added again (case-insensitive), so
                // an exact hit keeps its earlier place.
                foreach (Item it in got) if (it.Id.Length > 0 && seen.Add(it.Id)) rows.Add(it);
            };
            // 1) 号码/条码 精确
            string w1 = "(a.ArticuloID=@q OR a.CodigoBarra=@q";
            // Spaces become commas so FIND_IN_SET matches q as one whole list entry; for example
            // "111 222" matches q "222" but not "22".
            if (hasMulti) w1 += " OR FIND_IN_SET(@q, REPLACE(a.MultiCodigo,' ',','))";
            w1 += ")";
            add(Query(c, "SELECT " + fields + BaseFrom + "WHERE " + w1 + " LIMIT @lim", q, limit, null));
            // 2) 包含
            if (q.Length >= 4 && rows.Count < limit)
            {
                // This pass runs only when q has at least four characters and room is left.
                // Shorter input gets only exact and name matches.
                string w2 = "(a.ArticuloID LIKE @like OR a.CodigoBarra LIKE @like";
                if (hasMulti) w2 += " OR a.MultiCodigo LIKE @like";
                w2 += ")";
                add(Query(c, "SELECT " + fields + BaseFrom + "WHERE " + w2 + " LIMIT @lim", q, limit - rows.Count, "%" + q + "%"));
            }
            // 3) 名称
            if (rows.Count < limit)
            {
                // Matches the Spanish name, the Chinese name or the description anywhere, for any
                // length of q, while room remains.
                add(Query(c, "SELECT " + fields + BaseFrom + "WHERE (a.NombreES LIKE @like OR a.NombreCN LIKE @like OR a.Descripcion LIKE @like) LIMIT @lim",
                    q, limit - rows.Count, "%" + q + "%"));
            }
            // 精确号码/条码排前面
            rows.Sort((x, y) =>
            {
                // Rows whose barcode or Id equals q get key 0 and all others get 1. An item found
                // only through MultiCodigo therefore gets 1. List.Sort is not stable, so order
                // inside each group may not follow pass order.
                int kx = (x.Barra == q || x.Id == q) ? 0 : 1, ky = (y.Barra == q || y.Id == q) ? 0 : 1;
                return kx.CompareTo(ky);
            });
            return rows;
        }
        private static System.Collections.Generic.List<Item> Query(MySqlConnector.MySqlConnection c,
            string sql, string q, int lim, string like = null)
        {
            var list = new System.Collections.Generic.List<Item>();
            using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand(sql, c))
            {
                cmd.Parameters.AddWithValue("@q", q);
                // The exact pass passes no pattern, so this defaults to %q%, which its SQL
                // ignores.
                cmd.Parameters.AddWithValue("@like", like ?? ("%" + q + "%"));
                cmd.Parameters.AddWithValue("@lim", lim);
                using (MySqlConnector.MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Positions follow Fields plus FieldsFor. Index 4 (Descripcion) is only
                        // used for matching, 10 and 11 are the Spanish and Chinese class names,
                        // and 12 and 13 are the optional quantity columns. Changing either column
                        // list means changing these indexes.
                        list.Add(new Item
                        {
                            Id = S(r, 0),
                            Barra = S(r, 1),
                            NombreES = S(r, 2),
                            NombreCN = S(r, 3),
                            Detalle = D(r, 5),
                            Mayor = D(r, 6),
                            Oferta = D(r, 7),
                            OfertaOn = S(r, 8) == "1",
                            TieneFoto = !r.IsDBNull(9) && System.Convert.ToInt64(r.GetValue(9)) != 0,
                            Clase = S(r, 10).Length > 0 ? S(r, 10) : S(r, 11),
                            MayoreoQty = D(r, 12) > 0 ? D(r, 12) : D(r, 13),
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Reads any column type as invariant-culture text, trimmed; NULL becomes an empty string.
        /// </summary>
        private static string S(MySqlConnector.MySqlDataReader r, int i) { return r.IsDBNull(i) ? "" : System.Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture).Trim(); }
        /// <summary>
        /// NULL becomes 0. A value that arrives as text is parsed with the invariant culture, so
        /// the PC's regional decimal separator doesn't affect it.
        /// </summary>
        private static decimal D(MySqlConnector.MySqlDataReader r, int i) { return r.IsDBNull(i) ? 0 : System.Convert.ToDecimal(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture); }

        // 排查助手: 把底层异常翻成「可能原因 + 下一步」给工人看
        // 返回 (标题, 处方), 标题永远带「中文 (汉字)」, 处方在后
        public static (string reason, string fix) Explain(System.Exception ex)
        {
            // Unwraps nested AggregateExceptions, then looks for a SocketException anywhere in the
            // inner chain. Checks run from most to least specific: known MySQL codes, command
            // timeout, name lookup failure, refused connection, any other sign of an unreachable
            // server, and finally a generic message carrying the original text.
            System.Exception root = ex;
            while (root is System.AggregateException && root.InnerException != null)
                root = root.InnerException;

            MySqlConnector.MySqlException my = root as MySqlConnector.MySqlException;
            System.Net.Sockets.SocketException sock = null;
            for (System.Exception x = root; x != null; x = x.InnerException)
                if (x is System.Net.Sockets.SocketException sx) { sock = sx; break; }
            // Later checks search this text, so it must not be null.
            string msg = root.Message ?? "";

            // MySQL 自身报的错 (最准, 有错误码)
            if (my != null)
            {
                switch (my.ErrorCode)
                {
                    case MySqlConnector.MySqlErrorCode.AccessDenied:
                        return ("Usuario o contraseña de la base de datos incorrectos (数据库用户名或密码不对)",
                                "Revise Usuario / Contraseña en Ajustes ⚙ (检查设置里的用户名和密码)");
                    case MySqlConnector.MySqlErrorCode.UnknownDatabase:
                        return ("No existe esa base de datos en el servidor (服务器上没有这个数据库)",
                                "Revise el nombre de la base de datos, normalmente dornetra (检查数据库名)");
                    case MySqlConnector.MySqlErrorCode.HostNotPrivileged:
                        return ("El servidor MySQL no permite conexiones desde esta PC (MySQL 不允许这台电脑连接)",
                                "Dar permiso al usuario para esta IP en MySQL (在 MySQL 里给这个 IP 授权)");
                    case MySqlConnector.MySqlErrorCode.NoSuchTable:
                        return ("La base de datos no tiene las tablas de GARTELOR (数据库里没有商品表, 可能选错数据库)",
                                "Revise el nombre de la base de datos (检查数据库名)");
                }
            }

            // Must stay above the generic test further down, which would report a timeout message
            // as an unreachable server.
            if (my != null && my.ErrorCode == MySqlConnector.MySqlErrorCode.CommandTimeoutExpired)  // 命令超时
                return ("La base de datos tardó demasiado (数据库响应超时, 服务器太忙或网络太慢)",
                        "Intente de nuevo; revise la red y el servidor (再试一次, 检查网络和服务器)");

            // 通讯层报的错 (没连上)
            if (sock != null)
            {
                // 主机名解析不到 (电脑没网 / 地址打错 / DNS 坏了)
                if (sock.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ||
                    sock.SocketErrorCode == System.Net.Sockets.SocketError.NoData)
                    return ("No se encuentra el servidor por nombre (找不到服务器名称)",
                            "Revise la dirección o use la IP (检查地址或改用 IP)");
            }
            // Refused means the host answered but nothing listens on that port. Any other socket
            // error falls through to the unreachable case below.
            if (sock != null && sock.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
                return ("El servidor está encendido pero MySQL no está abierto en ese puerto (服务器开着, 但数据库没运行或端口不对)",
                        "Inicie MySQL en el servidor y revise el puerto, normalmente 3306 (启动服务器的 MySQL, 检查端口)");

            // 超时 (服务器开着但不响应 / 网络闷头不通)
            if ((my != null && my.ErrorCode == MySqlConnector.MySqlErrorCode.UnableToConnectToHost) ||
                sock != null ||
                msg.IndexOf("timeout", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("Unable to connect", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return ("El servidor no responde: apagado, otra red, o el firewall bloquea el puerto (服务器没响应: 没开机 / 不在同一网络 / 防火墙拦了端口)",
                        "Verifique cable/WiFi, que el servidor esté encendido y la IP:puerto en Ajustes ⚙ (检查网线/WiFi, 服务器是否开机, 设置里的 IP:端口)");

            // Keeps the raw message so unknown errors still show something to act on.
            return ("Error de base de datos: " + msg + " (数据库错误)", "Revise Ajustes ⚙ > Servidor de datos (检查设置里的数据库连接)");
        }

        // 显示用的数据库地址 (给报错页看)
        public static string Target()
        {
            // Parses ConnStr only to build host:port / database text. A malformed string yields
            // empty text instead of throwing.
            try
            {
                MySqlConnector.MySqlConnectionStringBuilder b = new MySqlConnector.MySqlConnectionStringBuilder(ConnStr);
                return b.Server + ":" + b.Port + " / " + b.Database;
            }
            catch { return ""; }
        }

        // 看图片: articulo/articulodibujo ← dibujo.Dibujo (BLOB)
        // 取某商品的第一张图 (articulodibujo 多图, 兜底 articulo.DibujoID), 没返回 null
        public static byte[] GetImage(MySqlConnector.MySqlConnection c, string articuloid)
        {
            // Each lookup swallows its own errors, so a missing table just moves on to the next
            // source.
            long? did = null;
            try
            {
                using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand(
                    "SELECT DibujoID FROM articulodibujo WHERE ArticuloID=@a ORDER BY OrdenNo LIMIT 1", c))
                {
                    cmd.Parameters.AddWithValue("@a", articuloid);
                    object o = cmd.ExecuteScalar();
                    if (o != null && o != System.DBNull.Value) did = System.Convert.ToInt64(o);
                }
            }
            catch { }
            if (did == null)
            {
                try
                {
                    using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand(
                        "SELECT DibujoID FROM articulo WHERE ArticuloID=@a", c))
                    {
                        cmd.Parameters.AddWithValue("@a", articuloid);
                        object o = cmd.ExecuteScalar();
                        if (o != null && o != System.DBNull.Value) did = System.Convert.ToInt64(o);
                    }
                }
                catch { }
            }
            // Id 0 means no picture, the same rule Item.TieneFoto uses.
            if (did == null || did == 0) return null;
            try
            {
                using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand(
                    "SELECT Dibujo FROM dibujo WHERE DibujoID=@d", c))
                {
                    cmd.Parameters.AddWithValue("@d", did.Value);
                    object o = cmd.ExecuteScalar();
                    // Only a non-empty byte array counts; a NULL or any other value gives null.
                    if (o is byte[] b && b.Length > 0) return b;
                }
            }
            catch { }
            return null;
        }

        // 图片缓存 (同一商品反复搜索就省一次 DB 往返; 上限 300 张防内存涨)
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> _img
            = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// The key is the item id alone. When the cache holds more than 300 entries it is emptied
        /// completely before the new entry goes in, so single-threaded use stays at or below 301
        /// entries.
        /// </summary>
        public static byte[] GetImageCached(MySqlConnector.MySqlConnection c, string articuloid)
        {
            byte[] hit;
            if (_img.TryGetValue(articuloid, out hit)) return hit;
            byte[] d = GetImage(c, articuloid);
            if (_img.Count > 300) _img.Clear();
            _img[articuloid] = d;   // null 也缓存 (没图的商品不必每次再查)
            return d;
        }
        // magic bytes 猜图片类型
        public static string SniffType(byte[] d)
        {
            // Compares the leading bytes with known file signatures. Null or fewer than four bytes
            // gives the generic binary type, and unrecognised data is reported as JPEG.
            if (d == null || d.Length < 4) return "application/octet-stream";
            if (d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "image/jpeg";
            if (d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47) return "image/png";
            if (d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46) return "image/gif";
            if (d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46) return "image/webp";
            if (d[0] == 0x42 && d[1] == 0x4D) return "image/bmp";
            return "image/jpeg";
        }
    }

    // 授权: ECDSA P-256 签名的注册码 (base64url token) + 激活轮询 + 免费试用
    public static class License
    {
        /// <summary>
        /// Public key in SubjectPublicKeyInfo form. Only tokens signed with the matching private
        /// key pass Verify.
        /// </summary>
        private const string PUB_SPKI_B64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMJrhjbc8n5ndhpRYNzVj25qltw97HJ5KRdTgjAGmcdUoaDHkZZAPrpNKk1wOXAKmloJcr/N5Bs5HSmLNpMHozg==";
        public static string ActivUrl = "https://activation.example/ract.asp";
        public static bool GateEnabled = true;

        /// <summary>
        /// Together with _trialCache, lets TrialStart reuse its answer for 30 seconds instead of
        /// reading the file and database on every call.
        /// </summary>
        private static System.DateTime _trialAt = System.DateTime.MinValue;
        // 免费试用 7 天: 双轨备份 文件 + hiposconfig 库
        public const int TrialDays = 7;
        /// <summary>
        /// Row key in hiposconfig under which the trial start date is stored.
        /// </summary>
        private const string TrialKey = "precio_trial_start";
        private static string _trialCache;

        private static string BaseDir { get { return System.AppContext.BaseDirectory; } }
        /// <summary>
        /// Both the token cache and the trial file live in the executable's folder.
        /// </summary>
        private static string CachePath { get { return System.IO.Path.Combine(BaseDir, "welnovio_license.dat"); } }
        private static string TrialFile { get { return System.IO.Path.Combine(BaseDir, "welnovio_trial.dat"); } }

        /// <summary>
        /// Uses the Windows MachineGuid registry value, or the computer name if it can't be read,
        /// then prefixes it and passes it through Norm. Tokens are bound to this value, so changing
        /// how it is built invalidates every issued token.
        /// </summary>
        public static string MachineCode()
        {
            string guid = "";
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) guid = System.Convert.ToString(k.GetValue("MachineGuid")) ?? "";
            }
            catch { }
            if (string.IsNullOrEmpty(guid)) guid = System.Environment.MachineName;
            return Norm("PRICE:" + guid);
        }

        /// <summary>
        /// Upper-cases and strips hyphens and spaces so formatting differences don't break
        /// comparisons; null becomes empty.
        /// </summary>
        public static string Norm(string m) { return (m ?? "").ToUpperInvariant().Replace("-", "").Replace(" ", ""); }

        // ---- 解码并验签 ----
        public static bool Verify(string token, string machine, out string exp, out string err)
        {
            // A token is three dot-separated parts: the literal ZC1, a base64url payload, and a
            // base64url DER signature over the payload bytes. The payload is UTF-8 text with three
            // |-separated fields; the first is the machine code and the last is the expiry as
            // yyyyMMdd, or empty for none. Any exception, including bad base64 or DER, ends as
            // false with its message in err.
            exp = ""; err = "";
            try
            {
                if (string.IsNullOrWhiteSpace(token)) { err = "空注册码"; return false; }
                string[] p = token.Trim().Split('.');
                if (p.Length != 3 || p[0] != "ZC1") { err = "格式不对"; return false; }
                byte[] data = UnB64u(p[1]);
                byte[] sig = UnB64u(p[2]);
                using (System.Security.Cryptography.ECDsa ec = System.Security.Cryptography.ECDsa.Create())
                {
                    int rd;
                    ec.ImportSubjectPublicKeyInfo(System.Convert.FromBase64String(PUB_SPKI_B64), out rd);
                    // VerifyData expects the raw r||s form, so the DER signature is converted with
                    // 32-byte halves, the size used by P-256.
                    if (!ec.VerifyData(data, DerToP1363(sig, 32), System.Security.Cryptography.HashAlgorithmName.SHA256))
                    { err = "签名无效"; return false; }
                }
                string[] f = System.Text.Encoding.UTF8.GetString(data).Split('|');
                if (f.Length != 3) { err = "内容不对"; return false; }
                // Both sides go through Norm, so case, hyphens and spaces don't matter.
                if (Norm(f[0]) != Norm(machine)) { err = "不是本机的注册码"; return false; }
                exp = (f[2] ?? "").Trim();
                // yyyyMMdd strings sort like dates, so an ordinal comparison is enough. A token
                // stays valid through its expiry day and fails from the next day on.
                if (exp != "" && string.CompareOrdinal(exp, System.DateTime.Now.ToString("yyyyMMdd")) < 0)
                { err = "已过期 (" + exp + ")"; return false; }
                return true;
            }
            catch (System.Exception e) { err = e.Message; return false; }
        }

        /// <summary>
        /// Re-verifies the cached token on every call. A missing, empty, unreadable or
        /// no-longer-valid token gives false.
        /// </summary>
        public static bool IsActivated(out string exp)
        {
            exp = "";
            try
            {
                if (System.IO.File.Exists(CachePath))
                {
                    string t = System.IO.File.ReadAllText(CachePath, System.Text.Encoding.UTF8).Trim();
                    string e2;
                    if (t != "" && Verify(t, MachineCode(), out exp, out e2)) return true;
                }
            }
            catch { }
            return false;
        }

        public static void Save(string token)
        {
            // Written without a byte-order mark. Errors are ignored, so if the folder is not
            // writable no token is cached and IsActivated stays false.
            try { System.IO.File.WriteAllText(CachePath, (token ?? "").Trim(), new System.Text.UTF8Encoding(false)); }
            catch { }
        }

        // 激活轮询: ActivUrl?sn=本机码
        // 返回: "OK"(token 已下发) | "WAIT"(没激活) | "REVOKE"(回收激活) | "?xxxx"(未知返回) | "ERR:xxxx"(出错)
        public static string PollActiv(out string token)
        {
            token = "";
            try
            {
                // Adds sn with & when ActivUrl already has a query string, otherwise with ?; the
                // machine code is URL-escaped.
                string url = ActivUrl + (ActivUrl.Contains('?') ? "&" : "?") + "sn=" + System.Uri.EscapeDataString(MachineCode());
                using (System.Net.Http.HttpClient hc = new System.Net.Http.HttpClient())
                {
                    hc.Timeout = System.TimeSpan.FromSeconds(12);
                    // Blocks the calling thread until the reply arrives or 12 seconds pass.
                    // Network errors and non-success HTTP status codes end in the ERR branch.
                    string r = hc.GetStringAsync(url).GetAwaiter().GetResult().Trim();
                    if (r.StartsWith("OK|"))
                    {
                        // Everything after "OK|" is returned as the token without being verified
                        // here.
                        token = r.Substring(3).Trim();
                        return "OK";
                    }
                    if (r == "WAIT") return "WAIT";
                    if (r == "REVOKE") return "REVOKE";
                    // Unknown replies come back with a ? prefix and at most 40 characters of the
                    // body.
                    return "?" + r.Substring(0, System.Math.Min(40, r.Length));
                }
            }
            catch (System.Exception e) { return "ERR:" + e.Message; }
        }

        // ---- 免费试用 7 天: 双轨备份 文件 + MySQL hiposconfig ----
        private static bool DateOk(string d)
        {
            if (string.IsNullOrEmpty(d)) return false;
            int n;
            // Accepts only an eight-digit number inside the bounds in the code, so later ordinal
            // comparisons only see well-formed dates.
            return d.Trim().Length == 8 && int.TryParse(d.Trim(), out n) && n >= 20200101 && n <= 20991231;
        }
        private static string ReadTrialFile()
        {
            // A missing or unreadable file gives empty text, which DateOk rejects.
            try { if (System.IO.File.Exists(TrialFile)) return (System.IO.File.ReadAllText(TrialFile, System.Text.Encoding.UTF8) ?? "").Trim(); }
            catch { }
            return "";
        }
        private static void WriteTrialFile(string d)
        {
            try { System.IO.File.WriteAllText(TrialFile, d, new System.Text.UTF8Encoding(false)); }
            catch { }
        }
        private static string ReadTrialDb()
        {
            // Opens its own connection and creates hiposconfig if needed. Any failure, including
            // an unreachable server, returns empty, and so does a missing row.
            try
            {
                using (MySqlConnector.MySqlConnection cn = Database.Open())
                {
                    using (MySqlConnector.MySqlCommand ct = new MySqlConnector.MySqlCommand("CREATE TABLE IF NOT EXISTS hiposconfig (k VARCHAR(64) PRIMARY KEY, v TEXT)", cn))
                        ct.ExecuteNonQuery();
                    using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand("SELECT v FROM hiposconfig WHERE k=@k", cn))
                    {
                        cmd.Parameters.AddWithValue("@k", TrialKey);
                        return (System.Convert.ToString(cmd.ExecuteScalar()) ?? "").Trim();
                    }
                }
            }
            catch { return ""; }
        }
        private static void WriteTrialDb(string d)
        {
            try
            {
                using (MySqlConnector.MySqlConnection cn = Database.Open())
                {
                    using (MySqlConnector.MySqlCommand ct = new MySqlConnector.MySqlCommand("CREATE TABLE IF NOT EXISTS hiposconfig (k VARCHAR(64) PRIMARY KEY, v TEXT)", cn))
                        ct.ExecuteNonQuery();
                    // The upsert keeps one row per key, so repeated writes just overwrite the
                    // date.
                    using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand("INSERT INTO hiposconfig (k,v) VALUES (@k,@v) ON DUPLICATE KEY UPDATE v=@v", cn))
                    {
                        cmd.Parameters.AddWithValue("@k", TrialKey);
                        cmd.Parameters.AddWithValue("@v", d);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }
        // 读试用开始日 YYYYMMDD — 双轨文件 MIN + 库 MIN, 删一份也白搭; 都没有就建今天
        public static string TrialStart()
        {
            // Takes the earlier of the valid database and file dates, or today if neither is
            // valid, then writes that value back to whichever store differs so both agree. For
            // example, if the database holds an older date than the file, the file is rewritten
            // with it. Deleting one copy therefore does not restart the trial. When the database
            // is unreachable, its read is empty and the write-back fails silently.
            if (_trialCache != null && (System.DateTime.UtcNow - _trialAt).TotalSeconds < 30) return _trialCache;
            string dbv = ReadTrialDb();
            string flv = ReadTrialFile();
            string start = "";
            if (DateOk(dbv)) start = dbv.Trim();
            // The ordinal comparison works because both values passed DateOk as eight-digit
            // yyyyMMdd strings.
            if (DateOk(flv) && (start == "" || string.CompareOrdinal(flv.Trim(), start) < 0)) start = flv.Trim();
            if (start == "") start = System.DateTime.Now.ToString("yyyyMMdd");
            if (dbv.Trim() != start) WriteTrialDb(start);
            if (flv.Trim() != start) WriteTrialFile(start);
            _trialCache = start; _trialAt = System.DateTime.UtcNow;
            return start;
        }
        // 试用还剩天数 (7 天后归 0), 负数用 0 收尾
        public static int TrialDaysLeft()
        {
            try
            {
                // Example: a start two days ago gives used 2 and 5 days left; seven or more days
                // ago gives 0. A future start date is clamped to used 0, so it cannot add days,
                // and a parse failure also gives 0.
                System.DateTime s = System.DateTime.ParseExact(TrialStart(), "yyyyMMdd", null);
                int used = (int)(System.DateTime.Today - s.Date).TotalDays;
                if (used < 0) used = 0;
                int left = TrialDays - used;
                return left < 0 ? 0 : left;
            }
            catch { return 0; }
        }
        /// <summary>
        /// True on days 0 through 6 after the start date, false from the seventh day on.
        /// </summary>
        public static bool TrialActive() { return TrialDaysLeft() > 0; }

        // ---- base64url + DER ----
        private static byte[] UnB64u(string s)
        {
            // Converts base64url to standard base64 and restores the padding base64url drops; a
            // 22-character part, for example, gets two '='.
            s = (s ?? "").Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return System.Convert.FromBase64String(s);
        }
        private static byte[] DerToP1363(byte[] der, int n)
        {
            // Parses the DER SEQUENCE of two INTEGERs, r then s, and writes each into a fixed
            // n-byte half of the output. For a long-form sequence length, the length bytes are
            // skipped without being read.
            int i = 0;
            if (der[i++] != 0x30) throw new System.Exception("DER");
            int len = der[i++]; if ((len & 0x80) != 0) i += (len & 0x7f);
            byte[] r = ReadInt(der, ref i);
            byte[] s = ReadInt(der, ref i);
            byte[] outb = new byte[n * 2];
            Place(r, outb, 0, n); Place(s, outb, n, n);
            return outb;
        }
        private static byte[] ReadInt(byte[] d, ref int i)
        {
            // Reads one INTEGER at i, handling short and long-form lengths, and advances i past
            // it. A wrong tag throws, which Verify reports as an invalid token.
            if (d[i++] != 0x02) throw new System.Exception("DER int");
            int len = d[i++];
            if ((len & 0x80) != 0) { int nb = len & 0x7f; len = 0; for (int k = 0; k < nb; k++) len = (len << 8) | d[i++]; }
            byte[] o = new byte[len]; System.Array.Copy(d, i, o, 0, len); i += len; return o;
        }
        private static void Place(byte[] src, byte[] dst, int off, int n)
        {
            // DER adds a leading zero byte when the top bit is set, so leading zeros are stripped
            // first. A value still longer than n keeps its last n bytes, and the result is
            // right-aligned with zero padding. Example with n 32: a 33-byte r starting with a zero
            // lands at offset 0, while a 31-byte r lands one byte in, leaving the first byte zero.
            int s = 0; while (s < src.Length - 1 && src[s] == 0) s++;
            int len = src.Length - s; if (len > n) { s = src.Length - n; len = n; }
            System.Array.Copy(src, s, dst, off + (n - len), len);
        }
    }
}

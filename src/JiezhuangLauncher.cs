/*
 * A Windows Forms launcher for a game client. It builds one fixed-size window and restores the
 * saved player name, memory and window size from text files in a hidden data folder. It launches
 * the game by running launcher.ps1 through PowerShell on a thread-pool worker. The status ping,
 * the notice download, the update check and the optional Microsoft login also run on ThreadPool
 * and report back to the UI thread through BeginInvoke. Updates compare a JSON manifest against
 * local files by size and SHA1, download only the files that differ, and swap the running
 * executable last. The busy and updating flags stop launch, login and update work from
 * overlapping.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;

// 界桩客户端启动器
internal class JiezhuangLauncher : Form
{
    private const string ServerHost = "server.example";
    private const int ServerPort = 25565;
    private const string SiteUrl = "https://www.server.example";
    private const string DefaultUpdateUrl = "https://dl.server.example/client/latest.json";
    private const string DefaultNoticeUrl = "https://dl.server.example/client/announce.txt";
    /// <summary>
    /// Set from the AppDomain base directory. Every relative path in the update manifest, the
    /// script path and the versions folder resolve against it, and SafeCombine confines update
    /// paths beneath it.
    /// </summary>
    private readonly string root;   // launcher.ps1 所在目录
    /// <summary>
    /// Always root\data. PrepareDataDir creates it and marks it hidden, and every settings,
    /// history, version and session file is reached through DataFile.
    /// </summary>
    private readonly string dataDir; // 玩家可写配置目录
    /// <summary>
    /// Parallel to the cboMemory items by index. Index 1 gives 4096, which StartGame passes as
    /// "-Memory 4096M" and LoadState maps back from "memory=4096".
    /// </summary>
    private readonly int[] memValues = { 2048, 4096, 6144, 8192 };
    /// <summary>
    /// sizeW and sizeH are parallel to the cboSize items. A zero width at index 0 means no size
    /// argument is sent, and index 4 (SizeFullIndex) is handled separately as full screen. For
    /// example, index 2 yields 1600x900.
    /// </summary>
    private readonly int[] sizeW = { 0, 1280, 1600, 1920, 0 };
    private readonly int[] sizeH = { 0, 720, 900, 1080, 0 };
    private const int SizeFullIndex = 4;
    private ComboBox cboName;
    private Label lblNameHint;
    private ComboBox cboMemory;
    private ComboBox cboSize;
    private Button btnPremium;
    private Button btnOffline;
    private Button btnUpdate;
    private Label lblDot;
    private Label lblOnline;
    private Label lblCount;
    private Label lblLatency;
    private Label lblVersion;
    private Label lblNotice;
    /// <summary>
    /// Holds at most one help window. FormClosed resets it to null so the next ShowHelp builds a
    /// fresh one.
    /// </summary>
    private Form helpForm;
    private Form deviceCodeForm;
    /// <summary>
    /// Null when no stored session could be loaded. After a successful login it is replaced on the
    /// UI thread.
    /// </summary>
    private MicrosoftSession premiumSession;
    /// <summary>
    /// True while a game process runs or the login dialog is open. It blocks launching and update
    /// checks, and it freezes the hover colours of the buttons.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True while an update check or download is in progress. StartGame and StartPremiumGame refuse
    /// to run while it is set.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Marked volatile because the UI thread sets it when the login dialog closes while a worker
    /// thread polls it inside WaitForDeviceCode.
    /// </summary>
    private volatile bool loginCancelled;

    public JiezhuangLauncher()
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        dataDir = Path.Combine(root, "data");
        // Must run before BuildUi, LoadState and MicrosoftAuth.Load, because it moves older
        // settings files from root into dataDir where those calls look for them.
        PrepareDataDir();
        Text = "界桩客户端";
        ClientSize = new Size(1000, 720);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(247, 251, 248);
        Font = new Font("Microsoft YaHei UI", 9f);
        DoubleBuffered = true;
        // ExtractAssociatedIcon can throw. The form then keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        // The controls must exist before LoadState fills the name list and selects the saved
        // memory and size entries.
        BuildUi();
        LoadState();
        premiumSession = MicrosoftAuth.Load(DataFile("正版会话.dat"));
        UpdatePremiumButton();
        // The server query and the notice download both start here on pool threads. Their results
        // arrive later through BeginInvoke once the window handle exists.
        QueryServerAsync();
        LoadNoticeAsync();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Paints a vertical light-green gradient, then two nearly transparent circles (alpha 14)
        // that hang partly off the top-left and bottom-right corners.
        Rectangle r = ClientRectangle;
        using (LinearGradientBrush bg = new LinearGradientBrush(r,
            Color.FromArgb(244, 251, 246), Color.FromArgb(228, 242, 233), LinearGradientMode.Vertical))
        {
            e.Graphics.FillRectangle(bg, r);
        }
        using (SolidBrush orb = new SolidBrush(Color.FromArgb(14, 38, 122, 86)))
        {
            e.Graphics.FillEllipse(orb, new Rectangle(-160, -200, 520, 520));
            e.Graphics.FillEllipse(orb, new Rectangle(r.Width - 320, r.Height - 260, 460, 460));
        }
    }

    /// <summary>
    /// A shared palette. Cards, buttons and labels all take their colours from these values so the
    /// theme stays consistent.
    /// </summary>
    private readonly static Color Green = Color.FromArgb(38, 122, 86);
    private readonly static Color GreenDeep = Color.FromArgb(24, 84, 58);
    private readonly static Color GreenSoft = Color.FromArgb(232, 244, 236);
    private readonly static Color Ink = Color.FromArgb(30, 42, 36);
    private readonly static Color Muted = Color.FromArgb(112, 128, 118);
    private readonly static Color Line = Color.FromArgb(222, 234, 226);
    private readonly static Color Warn = Color.FromArgb(178, 96, 60);

    /// <summary>
    /// One manifest entry. Path is relative, uses forward slashes and has no leading slash. Sha1 is
    /// lowercase hex or empty. A Size of 0 means the size is unknown, and the size checks are
    /// skipped.
    /// </summary>
    class UpdateFile
    {
        public string Path = "";
        public string Url = "";
        public string Sha1 = "";
        public long Size;
    }

    /// <summary>
    /// When Files is empty the manifest has no per-file list. CheckUpdate then falls back to
    /// offering the download page for the whole package.
    /// </summary>
    class UpdateInfo
    {
        public string Version = "";
        public string Url = "";
        public string Notes = "";
        public List<UpdateFile> Files = new List<UpdateFile>();
        public List<string> Remove = new List<string>();
    }

    /// <summary>
    /// Serialized to JSON and encrypted with DPAPI by Save. ExpiresAt is in UTC and comes from the
    /// Minecraft token lifetime.
    /// </summary>
    class MicrosoftSession
    {
        public string Name = "";
        public string Uuid = "";
        public string AccessToken = "";
        public string RefreshToken = "";
        public string Xuid = "";
        public DateTime ExpiresAt = DateTime.MinValue;
    }

    /// <summary>
    /// These defaults apply when the device-code response leaves a field out. Interval and
    /// ExpiresIn are both in seconds.
    /// </summary>
    class DeviceCodeInfo
    {
        public string DeviceCode = "";
        public string UserCode = "";
        public string VerificationUri = "https://www.microsoft.com/link";
        public int Interval = 5;
        public int ExpiresIn = 900;
    }

    /// <summary>
    /// Status carries the HTTP code even for error replies. Data stays empty when the body is not a
    /// JSON object, so Field then returns "".
    /// </summary>
    class JsonResponse
    {
        public int Status;
        public Dictionary<string, object> Data = new Dictionary<string, object>();
    }

    /// <summary>
    /// The login chain runs device code, then the Microsoft token, then Authenticate. Authenticate
    /// goes through Xbox Live, XSTS, the Minecraft login and finally the profile. Every call blocks
    /// on the network, so it must run off the UI thread.
    /// </summary>
    static class MicrosoftAuth
    {
        // 外置版 Azure 应用必须允许个人 Microsoft 账号；请求中只传该公开 Client ID，不包含密钥。
        private const string ClientId = "";
        private const string Scope = "XboxLive.signin offline_access";
        private const string TokenEndpoint = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";

        /// <summary>
        /// True only when ClientId parses as a GUID. StartPremiumGame checks this before offering
        /// any login.
        /// </summary>
        public static bool Configured
        {
            get
            {
                Guid guid;
                return Guid.TryParse(ClientId, out guid);
            }
        }

        /// <summary>
        /// Any failure returns null, and the caller then treats the user as logged out. Failures
        /// include a missing file, decryption under another Windows account, bad JSON, or an empty
        /// name or token.
        /// </summary>
        public static MicrosoftSession Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                byte[] encrypted = File.ReadAllBytes(path);
                byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                MicrosoftSession session = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<MicrosoftSession>(Encoding.UTF8.GetString(plain));
                if (session == null || session.Name.Length == 0 || session.AccessToken.Length == 0)
                    return null;
                return session;
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses CurrentUser scope, so only the same Windows account can decrypt the file.
        /// Exceptions are not caught here, so the login worker reports them.
        /// </summary>
        public static void Save(string path, MicrosoftSession session)
        {
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(session);
            byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, encrypted);
        }

        /// <summary>
        /// Requests a user code for the fixed scope. A returned interval is clamped to at least 1
        /// second, so "0" becomes 1. The method throws if either code is missing.
        /// </summary>
        public static DeviceCodeInfo RequestDeviceCode()
        {
            JsonResponse response = Send(
                "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode", "POST",
                "application/x-www-form-urlencoded",
                "client_id=" + Encode(ClientId) + "&scope=" + Encode(Scope), null);
            Ensure(response, "获取微软登录代码");
            DeviceCodeInfo info = new DeviceCodeInfo();
            info.DeviceCode = Field(response.Data, "device_code");
            info.UserCode = Field(response.Data, "user_code");
            string uri = Field(response.Data, "verification_uri");
            if (uri.Length > 0) info.VerificationUri = uri;
            int value;
            if (Int32.TryParse(Field(response.Data, "interval"), out value))
                info.Interval = Math.Max(1, value);
            if (Int32.TryParse(Field(response.Data, "expires_in"), out value))
                info.ExpiresIn = value;
            if (info.DeviceCode.Length == 0 || info.UserCode.Length == 0)
                throw new Exception("微软登录代码响应不完整，请稍后重试。");
            return info;
        }

        /// <summary>
        /// Sleeps in 1-second steps for each interval, checking the cancel callback every second,
        /// so closing the dialog stops the wait within about a second. It then polls the token
        /// endpoint. With the defaults of 900 seconds and a 5-second interval, it makes at most
        /// about 180 polls.
        /// </summary>
        public static MicrosoftSession WaitForDeviceCode(DeviceCodeInfo device, Func<bool> cancelled)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(device.ExpiresIn);
            int interval = device.Interval;
            while (DateTime.UtcNow < limit)
            {
                for (int i = 0; i < interval; i++)
                {
                    // Throws OperationCanceledException. The login worker's catch sees
                    // loginCancelled and just clears the busy state.
                    if (cancelled()) throw new OperationCanceledException("已取消正版登录。");
                    Thread.Sleep(1000);
                }
                if (cancelled()) throw new OperationCanceledException("已取消正版登录。");
                string form = "client_id=" + Encode(ClientId)
                    + "&grant_type=urn:ietf:params:oauth:grant-type:device_code&device_code=" + Encode(device.DeviceCode);
                JsonResponse response = Send(TokenEndpoint, "POST",
                    "application/x-www-form-urlencoded", form, null);
                if (response.Status >= 200 && response.Status < 300)
                    return Authenticate(Field(response.Data, "access_token"), Field(response.Data, "refresh_token"));
                string error = Field(response.Data, "error");
                // The user has not entered the code yet, so the loop waits another interval and
                // polls again.
                if (error == "authorization_pending") continue;
                // The added delay is permanent for the rest of this wait: 5 seconds, then 10, then
                // 15 after successive slow_down replies.
                if (error == "slow_down") { interval += 5; continue; }
                if (error == "authorization_declined") throw new Exception("你已取消微软授权。");
                if (error == "expired_token") throw new Exception("登录代码已过期，请重新获取。");
                // Any other error, or a body that is not JSON, ends the wait with a generic
                // message instead of polling again.
                throw new Exception("微软账号验证未完成，请重试。");
            }
            // Reached when the ExpiresIn window runs out without approval.
            throw new Exception("登录代码已过期，请重新获取。");
        }

        /// <summary>
        /// Exchanges the stored refresh token for new tokens. If the reply carries no new refresh
        /// token, the old one is kept, and the result is then run through the full Authenticate
        /// chain.
        /// </summary>
        public static MicrosoftSession Refresh(MicrosoftSession old)
        {
            string form = "client_id=" + Encode(ClientId) + "&grant_type=refresh_token&refresh_token=" + Encode(old.RefreshToken)
                          + "&scope=" + Encode(Scope);
            JsonResponse response = Send(TokenEndpoint, "POST", "application/x-www-form-urlencoded", form, null);
            Ensure(response, "刷新微软登录");
            string refresh = Field(response.Data, "refresh_token");
            if (refresh.Length == 0) refresh = old.RefreshToken;
            return Authenticate(Field(response.Data, "access_token"), refresh);
        }

        /// <summary>
        /// Exchanges the Microsoft token for an Xbox user token, then an XSTS token, then a
        /// Minecraft access token. It finally reads the profile and builds a session. Each stage
        /// throws a stage-specific message on a non-2xx status.
        /// </summary>
        private static MicrosoftSession Authenticate(string microsoftToken, string refreshToken)
        {
            if (microsoftToken.Length == 0) throw new Exception("微软登录未返回有效凭据。");
            System.Web.Script.Serialization.JavaScriptSerializer serializer =
                new System.Web.Script.Serialization.JavaScriptSerializer();
            string xblBody = serializer.Serialize(new {
                Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + microsoftToken },
                RelyingParty = "http://auth.xboxlive.com", TokenType = "JWT"
            });
            JsonResponse xbl = Send("https://user.auth.xboxlive.com/user/authenticate", "POST",
                "application/json", xblBody, null);
            Ensure(xbl, "Xbox Live 验证");
            string xblToken = Field(xbl.Data, "Token");
            string xstsBody = serializer.Serialize(new {
                Properties = new { SandboxId = "RETAIL", UserTokens = new[] { xblToken } },
                RelyingParty = "rp://api.minecraftservices.com/", TokenType = "JWT"
            });
            JsonResponse xsts = Send("https://xsts.auth.xboxlive.com/xsts/authorize", "POST",
                "application/json", xstsBody, null);
            // XSTS errors are handled separately because their body carries an XErr code that
            // ThrowXstsError maps to a readable reason.
            if (xsts.Status < 200 || xsts.Status >= 300) ThrowXstsError(xsts);
            string xstsToken = Field(xsts.Data, "Token");
            Dictionary<string, object> user = FirstUser(xsts.Data);
            string uhs = Field(user, "uhs");
            // The identity string joins the user hash from the first xui claim with the XSTS
            // token, in the "XBL3.0 x=uhs;token" form the Minecraft login expects.
            string identity = "XBL3.0 x=" + uhs + ";" + xstsToken;
            JsonResponse login = Send("https://api.minecraftservices.com/authentication/login_with_xbox", "POST",
                "application/json", serializer.Serialize(new { identityToken = identity, ensureLegacyEnabled = true }), null);
            Ensure(login, "Minecraft 验证");
            string mcToken = Field(login.Data, "access_token");
            int expiresIn;
            // Falls back to 86400 seconds when expires_in is missing or not numeric.
            if (!Int32.TryParse(Field(login.Data, "expires_in"), out expiresIn)) expiresIn = 86400;
            JsonResponse profile = Send("https://api.minecraftservices.com/minecraft/profile", "GET", null, null, mcToken);
            // A 404 here means the account owns no Java profile. It is checked before Ensure so
            // the user sees that specific message.
            if (profile.Status == 404)
                throw new Exception("这个微软账号没有可用的 Minecraft Java 版档案，请确认已购买游戏或拥有有效订阅。");
            Ensure(profile, "读取 Minecraft 档案");
            string rawUuid = Field(profile.Data, "id");
            Guid parsed;
            // Guid.TryParse accepts the 32-digit form without hyphens. ToString below then stores
            // it hyphenated, in 8-4-4-4-12 groups.
            if (!Guid.TryParse(rawUuid, out parsed))
                throw new Exception("Minecraft 档案数据不完整，请稍后重试。");
            MicrosoftSession session = new MicrosoftSession();
            session.Name = Field(profile.Data, "name");
            session.Uuid = parsed.ToString();
            session.AccessToken = mcToken;
            session.RefreshToken = refreshToken;
            session.Xuid = Field(user, "xid");
            // The lifetime is clamped to at least 300 seconds. For example, expires_in 60 still
            // gives ExpiresAt now plus 5 minutes, while 86400 gives 24 hours.
            session.ExpiresAt = DateTime.UtcNow.AddSeconds(Math.Max(300, expiresIn));
            // Uses the same pattern as ValidName, so a session returned from here always passes
            // StartGame's name check.
            if (!Regex.IsMatch(session.Name, "^[A-Za-z0-9_]{3,16}$"))
                throw new Exception("读取到的正版角色名无效。");
            return session;
        }

        /// <summary>
        /// JavaScriptSerializer turns JSON arrays into enumerable collections of dictionaries. The
        /// method returns the first element that is a dictionary and throws if there is none.
        /// </summary>
        private static Dictionary<string, object> FirstUser(Dictionary<string, object> data)
        {
            Dictionary<string, object> claims = ObjectField(data, "DisplayClaims");
            object users;
            if (claims == null || !claims.TryGetValue("xui", out users))
                throw new Exception("Xbox 验证响应不完整。");
            System.Collections.IEnumerable list = users as System.Collections.IEnumerable;
            if (list != null)
                foreach (object item in list)
                {
                    Dictionary<string, object> user = item as Dictionary<string, object>;
                    if (user != null) return user;
                }
            throw new Exception("Xbox 验证响应不完整。");
        }

        private static Dictionary<string, object> ObjectField(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value)) return null;
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// Two specific XErr values get their own messages; every other code gets a generic XSTS
        /// failure.
        /// </summary>
        private static void ThrowXstsError(JsonResponse response)
        {
            string code = Field(response.Data, "XErr");
            if (code == "2148916233") throw new Exception("这个微软账号尚未创建 Xbox 账号，请先完成 Xbox 资料设置。");
            if (code == "2148916238") throw new Exception("未成年账号需要由家庭组织者允许多人游戏后再登录。");
            throw new Exception("Xbox 安全验证未通过，请检查账号状态后重试。");
        }

        /// <summary>
        /// Any status outside 200-299 throws a message that names the stage and the HTTP code.
        /// </summary>
        private static void Ensure(JsonResponse response, string stage)
        {
            if (response.Status < 200 || response.Status >= 300)
                throw new Exception(stage + "失败（HTTP " + response.Status + "），请检查网络和账号状态。");
        }

        /// <summary>
        /// Null becomes an empty string, so form bodies never contain "null".
        /// </summary>
        private static string Encode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// A non-2xx reply surfaces as a WebException that carries the response. Taking ex.Response
        /// lets callers read OAuth error JSON, such as authorization_pending, which arrives with an
        /// error status. Only failures with no response at all throw here.
        /// </summary>
        private static JsonResponse Send(string url, string method, string contentType, string body, string bearer)
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = method;
            req.Accept = "application/json";
            req.UserAgent = "JiezhuangLauncher";
            // 20-second timeouts for both connecting and reading, so a stalled service ends the
            // login attempt instead of hanging the worker.
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            if (bearer != null) req.Headers.Add("Authorization", "Bearer " + bearer);
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = contentType;
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            System.Net.HttpWebResponse response = null;
            try
            {
                response = (System.Net.HttpWebResponse)req.GetResponse();
            }
            catch (System.Net.WebException ex)
            {
                response = ex.Response as System.Net.HttpWebResponse;
                if (response == null) throw new Exception("无法连接微软登录服务器，请检查网络或稍后重试。");
            }
            using (response)
            {
                string text;
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    text = reader.ReadToEnd();
                JsonResponse result = new JsonResponse();
                result.Status = (int)response.StatusCode;
                try
                {
                    Dictionary<string, object> parsed = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(text);
                    // If the body fails to parse, Data stays empty, and the callers' Field lookups
                    // return "".
                    if (parsed != null) result.Data = parsed;
                }
                catch { }
                return result;
            }
        }
    }

    /// <summary>
    /// Lays out every control at absolute pixel positions inside the 1000x720 client area and wires
    /// up their events. Controls kept in fields are the ones later methods read or update.
    /// </summary>
    private void BuildUi()
    {
        // Logo
        Image logo = LoadLogo();
        if (logo != null)
        {
            PictureBox pb = new PictureBox();
            pb.Image = logo;
            pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.Bounds = new Rectangle(48, 30, 60, 60);
            Controls.Add(pb);
        }

        // 品牌
        Label lblBrand = new Label();
        lblBrand.Text = "界桩";
        lblBrand.Font = new Font("Microsoft YaHei UI", 21f, FontStyle.Bold);
        lblBrand.ForeColor = GreenDeep;
        lblBrand.AutoSize = true;
        lblBrand.BackColor = Color.Transparent;
        lblBrand.Location = new Point(122, 28);
        Controls.Add(lblBrand);

        Label lblTag = new Label();
        lblTag.Text = "JIEZHUANG   ·   纯净生存 / RPG 服务器";
        lblTag.Font = new Font("Microsoft YaHei UI", 8.5f);
        lblTag.ForeColor = Muted;
        lblTag.AutoSize = true;
        lblTag.BackColor = Color.Transparent;
        lblTag.Location = new Point(126, 70);
        Controls.Add(lblTag);

        BuildNoticeBar();

        // 主卡片：开始游戏
        Panel card = MakeCard(new Rectangle(48, 122, 600, 344));

        Label cardTitle = new Label();
        cardTitle.Text = "开始游戏";
        cardTitle.Font = new Font("Microsoft YaHei UI", 18f, FontStyle.Bold);
        cardTitle.ForeColor = Ink;
        cardTitle.AutoSize = true;
        cardTitle.Location = new Point(38, 26);
        card.Controls.Add(cardTitle);

        Label cardDesc = new Label();
        cardDesc.Text = "输入角色名，选择内存与窗口大小，直接进入界桩世界。";
        cardDesc.Font = new Font("Microsoft YaHei UI", 9f);
        cardDesc.ForeColor = Muted;
        cardDesc.AutoSize = true;
        cardDesc.Location = new Point(40, 64);
        card.Controls.Add(cardDesc);

        AddLabel(card, "游戏角色名", 40, 100);
        cboName = new ComboBox();
        cboName.Bounds = new Rectangle(40, 122, 420, 30);
        cboName.Font = new Font("Microsoft YaHei UI", 10f);
        cboName.FlatStyle = FlatStyle.Flat;
        cboName.DropDownStyle = ComboBoxStyle.DropDown;
        cboName.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        cboName.AutoCompleteSource = AutoCompleteSource.ListItems;
        cboName.MaxDropDownItems = 10;
        // The hint turns red only while the typed text is non-empty and fails ValidName. An empty
        // box keeps the muted colour.
        cboName.TextUpdate += delegate {
            lblNameHint.ForeColor = cboName.Text.Length > 0 && !ValidName(cboName.Text.Trim()) ? Color.FromArgb(198, 74, 64) : Muted;
        };
        card.Controls.Add(cboName);

        lblNameHint = new Label();
        lblNameHint.Text = "仅限英文字母、数字和下划线，3-16 位";
        lblNameHint.Font = new Font("Microsoft YaHei UI", 7.5f);
        lblNameHint.ForeColor = Muted;
        lblNameHint.AutoSize = true;
        lblNameHint.Location = new Point(42, 154);
        card.Controls.Add(lblNameHint);

        AddLabel(card, "内存", 40, 180);
        cboMemory = new ComboBox();
        cboMemory.Bounds = new Rectangle(40, 202, 200, 28);
        cboMemory.DropDownStyle = ComboBoxStyle.DropDownList;
        cboMemory.FlatStyle = FlatStyle.Flat;
        cboMemory.Font = new Font("Microsoft YaHei UI", 9.5f);
        cboMemory.Items.AddRange(new object[] { "2 GB · 通用", "4 GB · 推荐", "6 GB · 流畅", "8 GB · 高配" });
        // Index 1 (4096 MB) applies whenever LoadState finds no saved memory value that matches.
        cboMemory.SelectedIndex = 1;
        card.Controls.Add(cboMemory);

        AddLabel(card, "窗口大小", 262, 180);
        cboSize = new ComboBox();
        cboSize.Bounds = new Rectangle(262, 202, 200, 28);
        cboSize.DropDownStyle = ComboBoxStyle.DropDownList;
        cboSize.FlatStyle = FlatStyle.Flat;
        cboSize.Font = new Font("Microsoft YaHei UI", 9.5f);
        cboSize.Items.AddRange(new object[] { "跟随游戏内设置", "1280 × 720", "1600 × 900", "1920 × 1080", "全屏" });
        cboSize.SelectedIndex = 0;
        card.Controls.Add(cboSize);

        btnPremium = new Button();
        btnPremium.Text = "正版";
        btnPremium.Bounds = new Rectangle(40, 248, 205, 52);
        btnPremium.FlatStyle = FlatStyle.Flat;
        btnPremium.FlatAppearance.BorderSize = 0;
        btnPremium.BackColor = Green;
        btnPremium.ForeColor = Color.White;
        btnPremium.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
        btnPremium.Cursor = Cursors.Hand;
        // The hover handlers check busy so they don't overwrite the dimmed colours that SetBusy
        // sets.
        btnPremium.Click += delegate { StartPremiumGame(); };
        btnPremium.MouseEnter += delegate { if (!busy) btnPremium.BackColor = Color.FromArgb(48, 138, 98); };
        btnPremium.MouseLeave += delegate { if (!busy) btnPremium.BackColor = Green; };
        card.Controls.Add(btnPremium);

        btnOffline = new Button();
        btnOffline.Text = "离线登录";
        btnOffline.Bounds = new Rectangle(257, 248, 205, 52);
        btnOffline.FlatStyle = FlatStyle.Flat;
        btnOffline.FlatAppearance.BorderSize = 0;
        btnOffline.BackColor = GreenSoft;
        btnOffline.ForeColor = GreenDeep;
        btnOffline.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
        btnOffline.Cursor = Cursors.Hand;
        btnOffline.Click += delegate { StartGame(null); };
        btnOffline.MouseEnter += delegate { if (!busy) btnOffline.BackColor = Color.FromArgb(216, 235, 223); };
        btnOffline.MouseLeave += delegate { if (!busy) btnOffline.BackColor = GreenSoft; };
        card.Controls.Add(btnOffline);

        // 正版登录暂时下线，游戏只提供离线登录。
        btnPremium.Visible = false;
        // The offline button is widened to fill the space the hidden premium button left.
        btnOffline.Bounds = new Rectangle(40, 248, 422, 52);

        // Pressing Enter in the window starts an offline launch.
        AcceptButton = btnOffline;

        Label cardFoot = new Label();
        cardFoot.Text = "首次进入服务器，按聊天栏提示注册登录密码。";
        cardFoot.Font = new Font("Microsoft YaHei UI", 8f);
        cardFoot.ForeColor = Muted;
        cardFoot.AutoSize = true;
        cardFoot.Location = new Point(40, 316);
        card.Controls.Add(cardFoot);

        // 右侧：服务器状态
        Panel side = MakeCard(new Rectangle(668, 122, 284, 344));

        Label lblStatusTitle = new Label();
        lblStatusTitle.Text = "服务器状态";
        lblStatusTitle.Font = new Font("Microsoft YaHei UI", 13.5f, FontStyle.Bold);
        lblStatusTitle.ForeColor = Ink;
        lblStatusTitle.AutoSize = true;
        lblStatusTitle.Location = new Point(26, 24);
        side.Controls.Add(lblStatusTitle);

        lblDot = new Label();
        lblDot.Text = "●";
        lblDot.Font = new Font("Microsoft YaHei UI", 11f);
        lblDot.ForeColor = Color.FromArgb(190, 200, 194);
        lblDot.AutoSize = true;
        lblDot.Location = new Point(26, 64);
        side.Controls.Add(lblDot);

        lblOnline = new Label();
        lblOnline.Text = "检测中";
        lblOnline.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
        lblOnline.ForeColor = Muted;
        lblOnline.AutoSize = true;
        lblOnline.Location = new Point(48, 64);
        side.Controls.Add(lblOnline);

        lblCount = new Label();
        // Shows the bare host until QueryServerAsync replaces it with the player count or an
        // unreachable notice.
        lblCount.Text = ServerHost;
        lblCount.Font = new Font("Microsoft YaHei UI", 9f);
        lblCount.ForeColor = Muted;
        lblCount.AutoSize = true;
        lblCount.Location = new Point(26, 98);
        side.Controls.Add(lblCount);

        lblLatency = new Label();
        lblLatency.Text = "检测中";
        lblLatency.Font = new Font("Microsoft YaHei UI", 8f);
        lblLatency.ForeColor = Muted;
        lblLatency.AutoSize = false;
        lblLatency.TextAlign = ContentAlignment.MiddleRight;
        lblLatency.Bounds = new Rectangle(140, 62, 116, 20);
        side.Controls.Add(lblLatency);

        Panel split = new Panel();
        split.BackColor = Line;
        split.Bounds = new Rectangle(26, 132, 232, 1);
        side.Controls.Add(split);

        Button btnSite = new Button();
        btnSite.Text = "打开官网";
        btnSite.Bounds = new Rectangle(26, 148, 232, 42);
        btnSite.FlatStyle = FlatStyle.Flat;
        btnSite.FlatAppearance.BorderSize = 0;
        btnSite.BackColor = Green;
        btnSite.ForeColor = Color.White;
        btnSite.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
        btnSite.Cursor = Cursors.Hand;
        btnSite.Click += delegate { OpenSite(); };
        btnSite.MouseEnter += delegate { btnSite.BackColor = Color.FromArgb(48, 138, 98); };
        btnSite.MouseLeave += delegate { btnSite.BackColor = Green; };
        side.Controls.Add(btnSite);

        btnUpdate = new Button();
        btnUpdate.Text = "检查客户端更新";
        btnUpdate.Bounds = new Rectangle(26, 202, 232, 38);
        btnUpdate.FlatStyle = FlatStyle.Flat;
        btnUpdate.FlatAppearance.BorderColor = Line;
        btnUpdate.FlatAppearance.BorderSize = 1;
        btnUpdate.BackColor = Color.White;
        btnUpdate.ForeColor = Color.FromArgb(52, 67, 60);
        btnUpdate.Cursor = Cursors.Hand;
        btnUpdate.Click += delegate { OnCheckUpdate(); };
        btnUpdate.MouseEnter += delegate { if (!busy) btnUpdate.BackColor = GreenSoft; };
        btnUpdate.MouseLeave += delegate { if (!busy) btnUpdate.BackColor = Color.White; };
        side.Controls.Add(btnUpdate);

        lblVersion = new Label();
        // ReadVersion falls back to a built-in label when data\版本.txt is missing or empty.
        lblVersion.Text = "客户端 " + ReadVersion();
        lblVersion.Font = new Font("Microsoft YaHei UI", 8f);
        lblVersion.ForeColor = Color.FromArgb(150, 164, 156);
        lblVersion.AutoSize = false;
        lblVersion.AutoEllipsis = true;
        lblVersion.Bounds = new Rectangle(26, 252, 232, 18);
        side.Controls.Add(lblVersion);

        Button btnHelp = new Button();
        btnHelp.Text = "新手帮助";
        btnHelp.Bounds = new Rectangle(26, 282, 112, 32);
        btnHelp.FlatStyle = FlatStyle.Flat;
        btnHelp.FlatAppearance.BorderColor = Line;
        btnHelp.FlatAppearance.BorderSize = 1;
        btnHelp.BackColor = Color.White;
        btnHelp.ForeColor = Color.FromArgb(52, 67, 60);
        btnHelp.Font = new Font("Microsoft YaHei UI", 8.5f);
        btnHelp.Cursor = Cursors.Hand;
        btnHelp.Click += delegate { ShowHelp(); };
        btnHelp.MouseEnter += delegate { btnHelp.BackColor = GreenSoft; };
        btnHelp.MouseLeave += delegate { btnHelp.BackColor = Color.White; };
        side.Controls.Add(btnHelp);

        Button btnVersions = new Button();
        btnVersions.Text = "打开版本目录";
        btnVersions.Bounds = new Rectangle(146, 282, 112, 32);
        btnVersions.FlatStyle = FlatStyle.Flat;
        btnVersions.FlatAppearance.BorderColor = Line;
        btnVersions.FlatAppearance.BorderSize = 1;
        btnVersions.BackColor = Color.White;
        btnVersions.ForeColor = Color.FromArgb(52, 67, 60);
        btnVersions.Font = new Font("Microsoft YaHei UI", 8.5f);
        btnVersions.Cursor = Cursors.Hand;
        btnVersions.Click += delegate { OpenVersionsFolder(); };
        btnVersions.MouseEnter += delegate { btnVersions.BackColor = GreenSoft; };
        btnVersions.MouseLeave += delegate { btnVersions.BackColor = Color.White; };
        side.Controls.Add(btnVersions);

        // 三张功能卡
        AddFeatureCard(48, 486, 284, 128, "副本与世界 BOSS", "秘境与世界 BOSS 轮换开放，装备靠自己打出来。");
        AddFeatureCard(358, 486, 284, 128, "领地 · 公会 · 地皮", "领地保护、公会与个人地皮，安家囤货都有去处。");
        AddFeatureCard(668, 486, 284, 128, "战令 · 时装 · 结婚", "赛季战令任务、时装外观与结婚系统，长期目标清晰。");

        Label lblFootnote = new Label();
        lblFootnote.Text = "内置 Java 与 26.3 + Fabric，开箱即玩；进服后按聊天栏提示登录，手机基岩版可直接互通。";
        lblFootnote.Font = new Font("Microsoft YaHei UI", 8.5f);
        lblFootnote.ForeColor = Color.FromArgb(132, 148, 138);
        lblFootnote.AutoSize = true;
        lblFootnote.BackColor = Color.Transparent;
        lblFootnote.Location = new Point(48, 664);
        Controls.Add(lblFootnote);

        // Runs after the window is first displayed, so the window can appear before the check
        // starts. The check is silent, so a failure there shows no dialog.
        Shown += delegate { AutoCheckUpdate(); };
    }

    /// <summary>
    /// Adds a small grey caption at (x, y) inside the given parent, used above each input.
    /// </summary>
    private static void AddLabel(Control parent, string text, int x, int y)
    {
        Label l = new Label();
        l.Text = text;
        l.Font = new Font("Microsoft YaHei UI", 8.5f);
        l.ForeColor = Color.FromArgb(92, 108, 99);
        l.AutoSize = true;
        l.Location = new Point(x, y);
        parent.Controls.Add(l);
    }

    /// <summary>
    /// Centres a 74-pixel text block vertically in the card. With h = 128 the title sits 27 pixels
    /// down and the description 28 pixels below it. Positions are made relative to the panel by
    /// subtracting y.
    /// </summary>
    private void AddFeatureCard(int x, int y, int w, int h, string title, string desc)
    {
        Panel p = MakeCard(new Rectangle(x, y, w, h));
        int textTop = y + (h - 74) / 2;
        Label t = new Label();
        t.Text = title;
        t.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
        t.ForeColor = GreenDeep;
        t.AutoSize = true;
        t.Location = new Point(22, textTop - y);
        p.Controls.Add(t);
        Label d = new Label();
        d.Text = desc;
        d.Font = new Font("Microsoft YaHei UI", 8.5f);
        d.ForeColor = Muted;
        d.AutoSize = false;
        d.Bounds = new Rectangle(22, textTop - y + 28, w - 44, 44);
        p.Controls.Add(d);
    }

    /// <summary>
    /// Draws a green accent bar, a title and lblNotice in the header area. LoadNoticeAsync later
    /// replaces the placeholder text.
    /// </summary>
    private void BuildNoticeBar()
    {
        Label accent = new Label();
        accent.BackColor = Green;
        accent.Bounds = new Rectangle(432, 32, 3, 58);
        Controls.Add(accent);

        Label title = new Label();
        title.Text = "公告";
        title.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
        title.ForeColor = GreenDeep;
        title.AutoSize = true;
        title.BackColor = Color.Transparent;
        title.Location = new Point(448, 32);
        Controls.Add(title);

        lblNotice = new Label();
        lblNotice.Text = "正在获取公告…";
        lblNotice.Font = new Font("Microsoft YaHei UI", 8.5f);
        lblNotice.ForeColor = Color.FromArgb(88, 104, 95);
        lblNotice.AutoSize = false;
        lblNotice.AutoEllipsis = true;
        lblNotice.BackColor = Color.Transparent;
        lblNotice.Bounds = new Rectangle(448, 56, 504, 34);
        Controls.Add(lblNotice);
    }

    /// <summary>
    /// A non-empty data\公告地址.txt overrides the default notice URL. Read errors fall back to the
    /// default.
    /// </summary>
    private string NoticeUrl()
    {
        try
        {
            string file = DataFile("公告地址.txt");
            if (File.Exists(file))
            {
                string u = File.ReadAllText(file, Encoding.UTF8).Trim();
                if (u.Length > 0) return u;
            }
        }
        catch { }
        return DefaultNoticeUrl;
    }

    /// <summary>
    /// Fetches the notice on a pool thread. If the network fails or returns blank text, it reads
    /// data\公告.txt, and if that is also empty it shows a fixed greeting. BeginInvoke is wrapped in
    /// try because the form may already be gone.
    /// </summary>
    private void LoadNoticeAsync()
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            string text = "";
            try
            {
                string url = NoticeUrl();
                // Only http(s) URLs get a cache-busting "t=ticks" parameter. It is joined with "&"
                // when the URL already has a query and with "?" otherwise. Other schemes are left
                // unchanged.
                if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    url += (url.Contains("?") ? "&" : "?") + "t=" + DateTime.Now.Ticks;
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.UserAgent = "jiezhuang-launcher";
                // Caching is disabled so a changed notice appears on the next start.
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (System.Net.WebResponse resp = req.GetResponse())
                using (Stream st = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(st, Encoding.UTF8))
                {
                    text = sr.ReadToEnd();
                }
            }
            catch { }
            if (text.Trim().Length == 0)
            {
                // 兜底：读本地 data\公告.txt
                try
                {
                    string file = DataFile("公告.txt");
                    if (File.Exists(file)) text = File.ReadAllText(file, Encoding.UTF8);
                }
                catch { }
            }
            // Line endings are normalized, and the text is trimmed so leading or trailing blank
            // lines don't push text out of the two-line label.
            text = (text ?? "").Replace("\r\n", "\n").Trim();
            if (text.Length == 0) text = "暂无公告，祝你在界桩玩得开心。";
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (lblNotice != null && !lblNotice.IsDisposed) lblNotice.Text = text;
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Creates a white panel, adds it to the form and returns it. Its Paint handler draws a
    /// one-pixel border and a 3-pixel pale accent down the left edge.
    /// </summary>
    private Panel MakeCard(Rectangle r)
    {
        Panel card = new Panel();
        card.Bounds = r;
        card.BackColor = Color.White;
        card.Paint += delegate(object sender, PaintEventArgs e)
        {
            using (Pen border = new Pen(Line))
                e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
            using (Pen accent = new Pen(GreenSoft, 3f))
                e.Graphics.DrawLine(accent, 1, 1, 1, card.Height - 2);
        };
        Controls.Add(card);
        return card;
    }

    /// <summary>
    /// Reads the embedded resource named "icon.png". It returns null when the resource is absent or
    /// unreadable, and BuildUi then skips the logo box.
    /// </summary>
    private static Image LoadLogo()
    {
        try
        {
            using (Stream s = typeof(JiezhuangLauncher).Assembly.GetManifestResourceStream("icon.png"))
            {
                if (s == null) return null;
                return Image.FromStream(s);
            }
        }
        catch { return null; }
    }

    private void OpenSite()
    {
        try
        {
            // Process.Start opens the URL with the default browser. Failures appear as a warning
            // instead of an unhandled exception.
            Process.Start(SiteUrl);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "无法打开浏览器：" + ex.Message, "界桩客户端",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private string DataFile(string name)
    {
        return Path.Combine(dataDir, name);
    }

    /// <summary>
    /// Creates data and tries to hide it. Each listed file is moved from root only when data has no
    /// copy yet, so an existing data copy always wins. Every failure is swallowed, so startup goes
    /// on regardless.
    /// </summary>
    private void PrepareDataDir()
    {
        try
        {
            Directory.CreateDirectory(dataDir);
            try
            {
                File.SetAttributes(dataDir, File.GetAttributes(dataDir) | FileAttributes.Hidden);
            }
            catch { }
            string[] names = { "玩家名.txt", "玩家名历史.txt", "启动设置.txt", "版本.txt", "更新地址.txt", "启动耗时.log" };
            foreach (string name in names)
            {
                string oldFile = Path.Combine(root, name);
                string newFile = Path.Combine(dataDir, name);
                if (File.Exists(oldFile) && !File.Exists(newFile))
                {
                    try { File.Move(oldFile, newFile); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Loads name history and then settings, each in its own try block so a bad settings file
    /// doesn't discard the name list. Only names that pass ValidName enter the drop-down, and
    /// duplicates are skipped.
    /// </summary>
    private void LoadState()
    {
        try
        {
            string hist = DataFile("玩家名历史.txt");
            if (File.Exists(hist))
            {
                foreach (string line in File.ReadAllLines(hist, Encoding.UTF8))
                {
                    string t = line.Trim();
                    if (t.Length > 0 && ValidName(t) && !cboName.Items.Contains(t)) cboName.Items.Add(t);
                }
            }
            string nf = DataFile("玩家名.txt");
            if (File.Exists(nf))
            {
                string n = File.ReadAllText(nf, Encoding.UTF8).Trim();
                // The last used name wins over the history. If neither yields a name, the first
                // history entry is selected.
                if (ValidName(n)) cboName.Text = n;
            }
            if (cboName.Text.Length == 0 && cboName.Items.Count > 0) cboName.SelectedIndex = 0;
        }
        catch { }
        try
        {
            string sf = DataFile("启动设置.txt");
            if (File.Exists(sf))
            {
                string s = File.ReadAllText(sf, Encoding.UTF8);
                // Only a value that exactly matches an entry in memValues changes the selection.
                // For example, "memory=4096" selects index 1, while "memory=3000" keeps the
                // default.
                Match m = Regex.Match(s, @"memory=(\d+)");
                if (m.Success)
                {
                    int v = int.Parse(m.Groups[1].Value);
                    for (int i = 0; i < memValues.Length; i++) if (memValues[i] == v) cboMemory.SelectedIndex = i;
                }
                // "full" maps to SizeFullIndex and a "WxH" pair is matched against the size
                // tables, so "1600x900" selects index 2. Any other text, including "default",
                // leaves index 0.
                Match w = Regex.Match(s, @"window=([^\r\n]+)");
                if (w.Success)
                {
                    string val = w.Groups[1].Value.Trim();
                    int idx = -1;
                    if (val == "full") idx = SizeFullIndex;
                    else
                    {
                        Match g = Regex.Match(val, @"^(\d+)x(\d+)$");
                        if (g.Success)
                        {
                            int gw = int.Parse(g.Groups[1].Value), gh = int.Parse(g.Groups[2].Value);
                            for (int i = 0; i < sizeW.Length; i++) if (sizeW[i] == gw && sizeH[i] == gh) idx = i;
                        }
                    }
                    if (idx >= 0) cboSize.SelectedIndex = idx;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the trimmed contents of data\版本.txt. When the file is missing, empty or unreadable,
    /// it returns the built-in version label.
    /// </summary>
    private string ReadVersion()
    {
        try
        {
            string file = DataFile("版本.txt");
            if (File.Exists(file))
            {
                string v = File.ReadAllText(file, Encoding.UTF8).Trim();
                if (v.Length > 0) return v;
            }
        }
        catch { }
        return "26.3-Fabric";
    }

    /// <summary>
    /// A non-empty data\更新地址.txt overrides the default manifest URL. ManifestBase later derives the
    /// file download base from whichever URL is used.
    /// </summary>
    private string UpdateUrl()
    {
        try
        {
            string file = DataFile("更新地址.txt");
            if (File.Exists(file))
            {
                string u = File.ReadAllText(file, Encoding.UTF8).Trim();
                if (u.Length > 0) return u;
            }
        }
        catch { }
        return DefaultUpdateUrl;
    }

    /// <summary>
    /// Throws on network, HTTP or deserialization failure, and CheckUpdate turns that into an error
    /// message. A JSON null yields an empty UpdateInfo, which CheckUpdate then rejects for having
    /// no version.
    /// </summary>
    private static UpdateInfo FetchUpdate(string url)
    {
        System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
        req.Timeout = 8000;
        req.ReadWriteTimeout = 8000;
        req.UserAgent = "JiezhuangLauncher";
        // latest.json 随版本更新而变，绝不能被缓存，否则会一直读到旧内容。
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(
            System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        string json;
        using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
        using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            json = sr.ReadToEnd();
        }
        Dictionary<string, object> data = new System.Web.Script.Serialization.JavaScriptSerializer()
            .Deserialize<Dictionary<string, object>>(json);
        UpdateInfo info = new UpdateInfo();
        if (data == null) return info;
        info.Version = Field(data, "version");
        // Undoes escaped slashes in URLs. Notes turn literal "\n" sequences into Windows line
        // breaks for the message box.
        info.Url = Field(data, "url").Replace("\\/", "/");
        info.Notes = Field(data, "notes").Replace("\\n", "\r\n");
        object files;
        if (data.TryGetValue("files", out files))
        {
            System.Collections.IEnumerable list = files as System.Collections.IEnumerable;
            if (list != null)
            {
                foreach (object item in list)
                {
                    Dictionary<string, object> d = item as Dictionary<string, object>;
                    if (d == null) continue;
                    UpdateFile f = new UpdateFile();
                    // Backslashes are normalized to forward slashes and leading slashes removed,
                    // so "\mods\a.jar" becomes "mods/a.jar". Entries with an empty path are
                    // dropped.
                    f.Path = Field(d, "path").Replace('\\', '/').TrimStart('/');
                    f.Url = Field(d, "url").Replace("\\/", "/");
                    // Lowercased so it compares directly with Sha1File's lowercase hex output.
                    f.Sha1 = Field(d, "sha1").ToLowerInvariant();
                    long size; if (Int64.TryParse(Field(d, "size"), out size)) f.Size = size;
                    if (f.Path.Length > 0) info.Files.Add(f);
                }
            }
        }
        object removeObj;
        if (data.TryGetValue("remove", out removeObj))
        {
            System.Collections.IEnumerable removeList = removeObj as System.Collections.IEnumerable;
            if (removeList != null)
            {
                foreach (object item in removeList)
                {
                    // Entries that are not strings become empty and are skipped. The rest get the
                    // same path normalization as the file entries.
                    string path = (item as string ?? "").Replace('\\', '/').TrimStart('/');
                    if (path.Length > 0) info.Remove.Add(path);
                }
            }
        }
        return info;
    }

    /// <summary>
    /// Returns "" for a missing key or a null value. Other values go through Convert.ToString, so a
    /// numeric size of 1024 becomes "1024" and is parsed back afterwards.
    /// </summary>
    private static string Field(Dictionary<string, object> data, string key)
    {
        object v;
        return data.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
    }

    /// <summary>
    /// Keeps everything up to and including the last slash, so "a/b/latest.json" becomes "a/b/".
    /// Without a slash past the first character the whole URL is returned.
    /// </summary>
    private static string ManifestBase(string url)
    {
        int slash = url.LastIndexOf('/');
        return slash > 0 ? url.Substring(0, slash + 1) : url;
    }

    /// <summary>
    /// Resolves rel under rootDir and throws if the full path lands outside it, so a manifest path
    /// like "../x" is rejected. The trailing separator stops a sibling such as "C:\gameX" from
    /// passing a "C:\game" prefix test.
    /// </summary>
    private static string SafeCombine(string rootDir, string rel)
    {
        string full = Path.GetFullPath(rootDir);
        if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()))
            full += Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(rootDir, rel.Replace('/', '\\')));
        if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
            throw new Exception("更新清单里有非法路径：" + rel);
        return target;
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns 40 lowercase hex characters.
    /// </summary>
    private static string Sha1File(string path)
    {
        // 更新清单里的文件指纹用的是 SHA1。
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
        {
            byte[] hash = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// SafeCombine may throw for a path that leaves the root. That exception passes through
    /// PlanUpdate and fails the whole check.
    /// </summary>
    private static bool IsCurrent(string rootDir, UpdateFile f)
    {
        string target = SafeCombine(rootDir, f.Path);
        FileInfo fi = new FileInfo(target);
        if (!fi.Exists) return false;
        // 先比大小（便宜），大小对不上直接判定需要更新，不浪费时间算哈希。
        if (f.Size > 0 && fi.Length != f.Size) return false;
        // With no hash in the manifest, existence plus a matching size (when one is given) counts
        // as current.
        if (f.Sha1.Length == 0) return true;
        return Sha1File(target) == f.Sha1;
    }

    /// <summary>
    /// Collects the entries whose local copy is missing or differs. total sums only their manifest
    /// sizes, so entries with unknown size add 0 to the figure shown.
    /// </summary>
    private static List<UpdateFile> PlanUpdate(UpdateInfo info, string rootDir, out long total)
    {
        List<UpdateFile> todo = new List<UpdateFile>();
        total = 0;
        foreach (UpdateFile f in info.Files)
        {
            if (IsCurrent(rootDir, f)) continue;
            todo.Add(f);
            total += f.Size;
        }
        return todo;
    }

    /// <summary>
    /// Keeps only removal paths that exist locally. An illegal path is skipped silently here
    /// instead of failing the check.
    /// </summary>
    private static List<string> PlanRemove(UpdateInfo info, string rootDir)
    {
        List<string> deletes = new List<string>();
        foreach (string rel in info.Remove)
        {
            try
            {
                if (!File.Exists(SafeCombine(rootDir, rel))) continue;
                deletes.Add(rel);
            }
            catch { }
        }
        return deletes;
    }

    /// <summary>
    /// An explicit URL in the entry wins. Otherwise each path segment is escaped and appended under
    /// "files/", so "mods/a b.jar" becomes base + "files/mods/a%20b.jar".
    /// </summary>
    private static string FileUrl(string baseUrl, UpdateFile f)
    {
        if (f.Url.Length > 0) return f.Url;
        string[] parts = f.Path.Split('/');
        for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
        return baseUrl + "files/" + string.Join("/", parts);
    }

    /// <summary>
    /// Downloads without a size or hash check, delegating with an empty hash and size 0.
    /// </summary>
    private static void DownloadFile(string url, string target)
    {
        DownloadFile(url, target, "", 0);
    }

    /// <summary>
    /// Downloads to a ".jzdl" sibling, checks the size and hash, then replaces the target. On any
    /// failure the temporary file is deleted and the exception rethrown, so the existing target is
    /// left as it was.
    /// </summary>
    private static void DownloadFile(string url, string target, string sha1, long size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string tmp = target + ".jzdl";
        try
        {
            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                wc.Headers.Add("User-Agent", "JiezhuangLauncher");
                wc.DownloadFile(url, tmp);
            }
            // 下载完先按清单核对大小和 SHA1，对不上就不替换本地文件。
            if (size > 0 && new FileInfo(tmp).Length != size)
                throw new Exception("下载的文件大小与清单不符");
            if (!string.IsNullOrEmpty(sha1) && Sha1File(tmp) != sha1)
                throw new Exception("下载的文件校验值与清单不符");
            // The existing target is deleted first because File.Move throws when the destination
            // already exists.
            if (File.Exists(target)) File.Delete(target);
            File.Move(tmp, target);
        }
        catch
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// Sizes of 1 MiB and above show one decimal place in MB, so 1572864 gives "1.5 MB". Smaller
    /// sizes are rounded to KB with a minimum of 1, so 300 bytes gives "1 KB". Zero or negative
    /// gives "0 KB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "0 KB";
        if (bytes >= 1048576) return Math.Round(bytes / 1048576.0, 1) + " MB";
        return Math.Max(1, (int)Math.Round(bytes / 1024.0)) + " KB";
    }

    /// <summary>
    /// Disables only the update and premium buttons. The offline button stays enabled, and
    /// StartGame itself refuses to run while updating is set.
    /// </summary>
    private void SetUpdating(bool on, string text)
    {
        updating = on;
        btnUpdate.Enabled = !on;
        btnPremium.Enabled = !on;
        btnUpdate.Text = text;
    }

    /// <summary>
    /// Writes without a BOM, then re-reads the file to refresh the label. If the write fails, the
    /// label keeps showing the old version.
    /// </summary>
    private void WriteVersion(string version)
    {
        try { File.WriteAllText(DataFile("版本.txt"), version, new UTF8Encoding(false)); }
        catch { }
        lblVersion.Text = "客户端 " + ReadVersion();
    }

    private void AutoCheckUpdate() { CheckUpdate(true); }

    private void OnCheckUpdate() { CheckUpdate(false); }

    /// <summary>
    /// Guarded by both flags. The worker fetches the manifest and plans downloads and deletions.
    /// The UI callback then chooses between an error, the full-package page, "up to date", or a
    /// prompt to update.
    /// </summary>
    private void CheckUpdate(bool silent)
    {
        if (busy || updating) return;
        SetUpdating(true, "正在检查…");
        ThreadPool.QueueUserWorkItem(delegate
        {
            string url = UpdateUrl();
            UpdateInfo info = null;
            List<UpdateFile> todo = null;
            List<string> deletes = null;
            long total = 0;
            string err = null;
            try
            {
                info = FetchUpdate(url);
                // A manifest without a version is treated as a failed check.
                if (info.Version.Length == 0) throw new Exception("服务器没有返回版本信息");
                // 逐个对照本地文件：缺失或大小/哈希不符才更新。改了几个模组就只下载几个模组。
                todo = PlanUpdate(info, root, out total);
                deletes = PlanRemove(info, root);
            }
            catch (Exception ex) { err = ex.Message; }
            try
            {
                // Wrapped in try because BeginInvoke throws once the form's handle is gone.
                BeginInvoke((MethodInvoker)delegate
                {
                    SetUpdating(false, "检查客户端更新");
                    if (err != null)
                    {
                        // The automatic check on startup stays quiet on errors. Only a manual
                        // click shows the failure.
                        if (!silent)
                            MessageBox.Show(this, "检查更新失败：" + err
                                + "\r\n\r\n请稍后再试，或前往 " + SiteUrl + " 查看。",
                                "界桩客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    string local = ReadVersion();
                    // An exact string comparison, so any difference from the local label counts as
                    // changed, including an older version number.
                    bool changed = info.Version != local;
                    if (info.Files.Count == 0)
                    {
                        // 服务器没有提供逐文件清单（老版本服务器）才走整包下载页。
                        if (changed) ShowUpdate(info);
                        else if (!silent)
                            MessageBox.Show(this, "客户端版本：" + local + "\r\n\r\n已是最新版本。",
                                "界桩客户端", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // Nothing to download or delete, so a differing version label only needs
                    // correcting.
                    if (todo.Count == 0 && deletes.Count == 0)
                    {
                        // 文件全是对的，只是版本号没跟上（例如切回旧版本）。
                        // 把版本号校准到服务器，以后就不再误报“发现新版本”了。
                        if (changed) WriteVersion(info.Version);
                        if (!silent)
                            MessageBox.Show(this, "客户端版本：" + ReadVersion() + "\r\n\r\n已是最新版本。",
                                "界桩客户端", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    string msg;
                    // If there are only deletions, the message describes a cleanup. Otherwise it
                    // states the file count and total size, and mentions deletions when there are
                    // any.
                    if (todo.Count == 0)
                        msg = "客户端文件需要清理\r\n当前版本：" + local
                              + "\r\n\r\n将删除 " + deletes.Count + " 个过期文件。";
                    else
                        msg = (!changed ? "客户端文件有变化" : "发现新版本：" + info.Version + "\r\n当前版本：" + local)
                              + "\r\n\r\n需要更新 " + todo.Count + " 个文件，共 " + FormatSize(total) + "。"
                              + (deletes.Count > 0 ? "\r\n同时清理 " + deletes.Count + " 个过期文件。" : "");
                    if (info.Notes.Length > 0) msg += "\r\n\r\n更新内容：\r\n" + info.Notes;
                    msg += "\r\n\r\n是否现在更新？";
                    DialogResult ask = MessageBox.Show(this, msg, "界桩客户端更新",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    // Declining leaves files and the version unchanged, so the same prompt appears
                    // at the next check.
                    if (ask == DialogResult.Yes) StartIncrementalUpdate(info, todo, deletes, url);
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Downloads sequentially and stops at the first failure. Files already replaced stay replaced,
    /// but the version is not written, so the next check plans only what is still out of date.
    /// </summary>
    private void StartIncrementalUpdate(UpdateInfo info, List<UpdateFile> todo, List<string> deletes, string manifestUrl)
    {
        string baseUrl = ManifestBase(manifestUrl);
        SetUpdating(true, "准备更新…");
        ThreadPool.QueueUserWorkItem(delegate
        {
            string err = null;
            int done = 0;
            bool exeStaged = false;
            string self = Application.ExecutablePath;
            foreach (UpdateFile f in todo)
            {
                // n is a fresh copy for each iteration, so the BeginInvoke closure shows this
                // file's number even after done moves on.
                int n = ++done;
                string label = "正在更新 " + n + "/" + todo.Count + "：" + Path.GetFileName(f.Path);
                try
                {
                    // Skips the label change if updating has already been cleared, so a late
                    // progress message can't overwrite the restored button text.
                    BeginInvoke((MethodInvoker)delegate { if (updating) btnUpdate.Text = label; });
                }
                catch { }
                try
                {
                    string target = SafeCombine(root, f.Path);
                    // 启动器正在运行、文件被锁住；改放旁边写成 .new，下载完再换。
                    if (string.Equals(f.Path, Path.GetFileName(self), StringComparison.OrdinalIgnoreCase))
                    {
                        target = self + ".new";
                        exeStaged = true;
                    }
                    DownloadFile(FileUrl(baseUrl, f), target, f.Sha1, f.Size);
                }
                catch (Exception ex)
                {
                    err = "更新 " + f.Path + " 失败：" + ex.Message;
                    break;
                }
            }
            // 全部下载成功后才清理，宁可残留旧文件也不误删正在用的文件
            if (err == null && deletes.Count > 0)
            {
                foreach (string rel in deletes)
                {
                    try
                    {
                        string target = SafeCombine(root, rel);
                        File.Delete(target);
                    }
                    catch { }
                }
            }
            // Renames the running executable to ".old" and moves ".new" into its place, moving the
            // old file back if that fails. Main deletes the ".old" file at the next start.
            if (err == null && exeStaged)
            {
                try
                {
                    string newer = self + ".new";
                    string older = self + ".old";
                    try { if (File.Exists(older)) File.Delete(older); }
                    catch { }
                    File.Move(self, older);
                    try { File.Move(newer, self); }
                    catch
                    {
                        File.Move(older, self);
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    err = "启动器替换失败，请关掉客户端重新打开后再试：" + ex.Message;
                }
            }
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    SetUpdating(false, "检查客户端更新");
                    if (err != null)
                    {
                        MessageBox.Show(this, err + "\r\n\r\n可重新点「检查客户端更新」继续，或前往 "
                            + SiteUrl + " 下载完整客户端。",
                            "界桩客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The version is recorded only after every download, deletion and executable
                    // swap has succeeded.
                    WriteVersion(info.Version);
                    string summary = "更新完成，共更新 " + todo.Count + " 个文件。";
                    if (deletes.Count > 0) summary += "\r\n已清理 " + deletes.Count + " 个过期文件。";
                    if (exeStaged) summary += "\r\n\r\n启动器已更新，重启客户端后生效。";
                    else summary += "\r\n当前版本：" + info.Version;
                    MessageBox.Show(this, summary, "界桩客户端",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Used when the manifest has no file list. It opens the manifest's URL, or the site when that
    /// URL is empty, after the user agrees.
    /// </summary>
    private void ShowUpdate(UpdateInfo info)
    {
        string msg = "发现新版本：" + info.Version + "\r\n当前版本：" + ReadVersion();
        if (info.Notes.Length > 0) msg += "\r\n\r\n更新内容：\r\n" + info.Notes;
        msg += "\r\n\r\n是否打开下载页面？";
        DialogResult ask = MessageBox.Show(this, msg, "界桩客户端更新",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (ask != DialogResult.Yes) return;
        try { Process.Start(info.Url.Length > 0 ? info.Url : SiteUrl); }
        catch { }
    }

    /// <summary>
    /// Allows 3 to 16 ASCII letters, digits and underscores. "Steve_01" passes, while "ab" and any
    /// non-ASCII name fail.
    /// </summary>
    private bool ValidName(string name)
    {
        return Regex.IsMatch(name, "^[0-9A-Za-z_]{3,16}$");
    }

    /// <summary>
    /// Keeps a most-recent-first list of at most 10 names. The given name is moved to the front and
    /// duplicates or blank lines are dropped. The list is then written to disk and reloaded into
    /// the drop-down.
    /// </summary>
    private void SaveNameHistory(string name)
    {
        List<string> names = new List<string>();
        string hist = DataFile("玩家名历史.txt");
        try
        {
            if (File.Exists(hist))
                foreach (string line in File.ReadAllLines(hist, Encoding.UTF8))
                {
                    string t = line.Trim();
                    if (t.Length > 0 && t != name && !names.Contains(t)) names.Add(t);
                }
        }
        catch { }
        names.Insert(0, name);
        if (names.Count > 10) names.RemoveRange(10, names.Count - 10);
        try { File.WriteAllText(hist, string.Join("\r\n", names.ToArray()), new UTF8Encoding(false)); }
        catch { }
        cboName.Items.Clear();
        foreach (string n in names) cboName.Items.Add(n);
        // Text is set again because clearing and refilling Items can change the edit text.
        cboName.Text = name;
    }

    /// <summary>
    /// Reactivates the existing help window if one is open. Otherwise it builds a non-modal window
    /// owned by the launcher with scrollable sections.
    /// </summary>
    private void ShowHelp()
    {
        if (helpForm != null && !helpForm.IsDisposed) { helpForm.Activate(); return; }
        helpForm = new Form();
        helpForm.Text = "新手帮助 · 界桩";
        helpForm.ClientSize = new Size(640, 600);
        helpForm.StartPosition = FormStartPosition.CenterScreen;
        helpForm.FormBorderStyle = FormBorderStyle.FixedDialog;
        helpForm.MaximizeBox = false;
        helpForm.MinimizeBox = false;
        helpForm.ShowInTaskbar = true;
        helpForm.BackColor = Color.FromArgb(246, 251, 248);

        Label title = new Label();
        title.Text = "新手帮助";
        title.Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold);
        title.ForeColor = Green;
        title.AutoSize = true;
        title.Location = new Point(28, 16);
        helpForm.Controls.Add(title);

        Label sub = new Label();
        sub.Text = "进服先注册，按住潜行 + F 打开快捷菜单";
        sub.Font = new Font("Microsoft YaHei UI", 9f);
        sub.ForeColor = Muted;
        sub.AutoSize = true;
        sub.Location = new Point(150, 30);
        helpForm.Controls.Add(sub);

        Panel body = new Panel();
        body.Bounds = new Rectangle(20, 72, 596, 470);
        body.BackColor = Color.FromArgb(246, 251, 248);
        body.AutoScroll = true;
        helpForm.Controls.Add(body);

        int y = 4;
        y = AddHelpSection(body, y, "进入服务器", new string[] {
            "首次进入：聊天栏输入  /register 密码 密码（两次要一样）",
            "再次进入：聊天栏输入  /login 密码",
            "密码至少 5 位；忘记密码请联系管理员重置",
            "登录完成前无法移动物品和发言，请先登录"
        });
        y = AddHelpSection(body, y, "快捷菜单", new string[] {
            "按住潜行（Shift）+ F 打开快捷菜单",
            "菜单里可以回主城、去资源世界、回地皮",
            "公会、婚姻、市场、战令、签到也都在菜单里"
        });
        y = AddHelpSection(body, y, "传送与回家", new string[] {
            "/warp zc 回主城；/warp zy 去资源世界",
            "/back 回到上一次离开的位置",
            "菜单 →「传送玩家」可向在线玩家发送传送请求",
            "资源世界和地狱在每月 1 日重置"
        });
        y = AddHelpSection(body, y, "地皮与家园", new string[] {
            "/plot claim 认领脚下的地皮；/plot auto 自动分配一块",
            "/plot home 回到自己的地皮；/plot info 查看地皮信息",
            "/plot trust 玩家名 授权；/plot remove 玩家名 收回权限",
            "地皮就是你的家，建筑和箱子都受保护"
        });
        y = AddHelpSection(body, y, "常用界面", new string[] {
            "/bp 打开战令（薪录）；/cosmetic 打开时装衣柜",
            "/social guild 公会大厅；/social marry 婚姻菜单",
            "/ah 玩家市场；菜单里还有系统商店和副本兑换"
        });
        y = AddHelpSection(body, y, "其他", new string[] {
            "/workbench 随身工作台、/enderchest 随身末影箱需资格",
            "遇到问题可在菜单「投诉和建议」提交，或加群 100000000"
        });

        Button btnClose = new Button();
        btnClose.Text = "知道了";
        btnClose.Bounds = new Rectangle(506, 554, 110, 32);
        btnClose.FlatStyle = FlatStyle.Flat;
        btnClose.FlatAppearance.BorderColor = Green;
        btnClose.FlatAppearance.BorderSize = 1;
        btnClose.BackColor = Color.White;
        btnClose.ForeColor = Green;
        btnClose.Cursor = Cursors.Hand;
        btnClose.Click += delegate { helpForm.Close(); };
        helpForm.Controls.Add(btnClose);

        helpForm.FormClosed += delegate { helpForm = null; };
        helpForm.Show(this);
        helpForm.Activate();
    }

    /// <summary>
    /// Stacks a heading and one label per line downward and returns the next free y. A 30-pixel
    /// heading, 24 pixels per line and a 10-pixel gap mean four lines starting at y = 4 return 140.
    /// </summary>
    private int AddHelpSection(Panel body, int y, string title, string[] lines)
    {
        Label head = new Label();
        head.Text = title;
        head.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
        head.ForeColor = Green;
        head.AutoSize = true;
        head.Location = new Point(8, y);
        body.Controls.Add(head);
        y += 30;
        foreach (string line in lines)
        {
            Label l = new Label();
            l.Text = "·  " + line;
            l.Font = new Font("Microsoft YaHei UI", 9f);
            l.ForeColor = Color.FromArgb(64, 82, 74);
            l.AutoEllipsis = true;
            l.Bounds = new Rectangle(16, y, 560, 22);
            body.Controls.Add(l);
            y += 24;
        }
        return y + 10;
    }

    private void OpenVersionsFolder()
    {
        try
        {
            // Opens Explorer on .minecraft\versions under root. If Explorer cannot start, the
            // error is shown in a message box.
            Process.Start("explorer.exe", Path.Combine(root, ".minecraft\\versions"));
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "界桩客户端"); }
    }

    /// <summary>
    /// Does nothing while busy so the "请稍候…" text set by SetBusy stays. With a session it shows the
    /// account name in a smaller font.
    /// </summary>
    private void UpdatePremiumButton()
    {
        if (btnPremium == null || busy) return;
        btnPremium.Text = premiumSession == null ? "正版" : "正版 · " + premiumSession.Name;
        btnPremium.Font = new Font("Microsoft YaHei UI", premiumSession == null ? 11.5f : 10f, FontStyle.Bold);
    }

    /// <summary>
    /// Locks every launch, update and input control together. On release it restores the default
    /// texts and then reapplies the account label.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        btnPremium.Enabled = !value;
        btnOffline.Enabled = !value;
        btnUpdate.Enabled = !value;
        cboName.Enabled = !value;
        cboMemory.Enabled = !value;
        cboSize.Enabled = !value;
        btnPremium.BackColor = value ? Color.FromArgb(140, 176, 158) : Green;
        btnOffline.BackColor = value ? Color.FromArgb(225, 232, 227) : GreenSoft;
        btnPremium.Text = value ? "请稍候…" : "正版";
        btnOffline.Text = value ? "请稍候…" : "离线登录";
        if (!value) UpdatePremiumButton();
    }

    /// <summary>
    /// Reuses the stored session only if it stays valid for more than two more minutes. Otherwise
    /// it opens the login dialog.
    /// </summary>
    private void StartPremiumGame()
    {
        if (busy || updating) return;
        if (!MicrosoftAuth.Configured)
        {
            MessageBox.Show(this, "正版登录尚未配置，请暂时使用离线模式。", "界桩客户端",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (premiumSession != null && premiumSession.ExpiresAt > DateTime.UtcNow.AddMinutes(2))
        {
            StartGame(premiumSession);
            return;
        }
        ShowPremiumLogin();
    }

    /// <summary>
    /// Marks the launcher busy before showing the dialog. FormClosed always sets loginCancelled and
    /// clears busy, however the dialog ends, so a polling worker stops and the main controls come
    /// back.
    /// </summary>
    private void ShowPremiumLogin()
    {
        SetBusy(true);
        loginCancelled = false;
        DeviceCodeInfo device = null;
        Form form = new Form();
        deviceCodeForm = form;
        form.Text = "正版登录";
        form.ClientSize = new Size(460, 272);
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.BackColor = Color.FromArgb(247, 251, 248);
        form.Font = new Font("Microsoft YaHei UI", 9f);

        Label title = new Label();
        title.Text = "登录 Microsoft 账号";
        title.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
        title.ForeColor = Ink;
        title.AutoSize = true;
        title.Location = new Point(24, 20);
        form.Controls.Add(title);

        Label status = new Label();
        status.Text = "点击下方“登录”获取验证代码。\r\n验证通过后会显示正版账号 ID 并自动进入游戏。";
        status.ForeColor = Muted;
        status.Bounds = new Rectangle(26, 62, 410, 62);
        form.Controls.Add(status);

        Label code = new Label();
        code.Text = "";
        code.Font = new Font("Consolas", 23f, FontStyle.Bold);
        code.ForeColor = GreenDeep;
        code.TextAlign = ContentAlignment.MiddleCenter;
        code.Bounds = new Rectangle(26, 126, 408, 52);
        form.Controls.Add(code);

        Button login = new Button();
        login.Text = "登录";
        login.Bounds = new Rectangle(26, 210, 120, 38);
        login.BackColor = Green;
        login.ForeColor = Color.White;
        login.FlatStyle = FlatStyle.Flat;
        login.FlatAppearance.BorderSize = 0;
        form.Controls.Add(login);

        Button open = new Button();
        open.Text = "复制并打开网页";
        open.Bounds = new Rectangle(26, 210, 170, 38);
        open.BackColor = Green;
        open.ForeColor = Color.White;
        open.FlatStyle = FlatStyle.Flat;
        open.FlatAppearance.BorderSize = 0;
        open.Visible = false;
        form.Controls.Add(open);

        Button cancel = new Button();
        cancel.Text = "取消";
        cancel.Bounds = new Rectangle(336, 210, 98, 38);
        cancel.FlatStyle = FlatStyle.Flat;
        form.Controls.Add(cancel);
        cancel.Click += delegate { form.Close(); };
        // device is assigned later by the worker. Before that OpenMicrosoftLogin receives null and
        // does nothing.
        open.Click += delegate { OpenMicrosoftLogin(device); };
        form.FormClosed += delegate
        {
            loginCancelled = true;
            if (deviceCodeForm == form) deviceCodeForm = null;
            // 关闭窗口时一定解除「请稍候」忙碌态。
            SetBusy(false);
        };

        login.Click += delegate
        {
            login.Enabled = false;
            status.Text = "正在连接微软登录服务器…";
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    MicrosoftSession session = null;
                    // Tries a silent refresh first. Any refresh failure is swallowed and the flow
                    // falls back to a new device code.
                    if (premiumSession != null && premiumSession.RefreshToken.Length > 0)
                    {
                        try { session = MicrosoftAuth.Refresh(premiumSession); }
                        catch { session = null; }
                    }
                    if (session == null)
                    {
                        device = MicrosoftAuth.RequestDeviceCode();
                        // Posts the code display to the UI without waiting, then blocks this
                        // worker in WaitForDeviceCode until approval, cancellation or expiry.
                        BeginInvoke((MethodInvoker)delegate
                        {
                            if (form.IsDisposed) return;
                            status.Text = "登录网页将自动开启，请在网页中输入下面的代码。\r\n"
                                + "代码已复制；也可在其他设备打开 microsoft.com/link。";
                            code.Text = device.UserCode;
                            login.Visible = false;
                            open.Visible = true;
                            OpenMicrosoftLogin(device);
                        });
                        session = MicrosoftAuth.WaitForDeviceCode(device, delegate { return loginCancelled; });
                    }
                    // Saved before touching the UI. A Save failure lands in the catch below and is
                    // shown as a login error.
                    MicrosoftAuth.Save(DataFile("正版会话.dat"), session);
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // If the user already closed the dialog, the session is not applied and
                        // the game does not start, though it is already saved on disk.
                        if (form.IsDisposed) return;
                        premiumSession = session;
                        cboName.Text = session.Name;
                        // Close runs FormClosed, which clears busy. SetBusy(false) is then
                        // repeated before StartGame, which refuses to run while busy is true.
                        form.Close();
                        SetBusy(false);
                        UpdatePremiumButton();
                        StartGame(session);
                    });
                }
                catch (Exception ex)
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // A cancelled or closed dialog needs no message. Only the busy state is
                        // cleared.
                        if (loginCancelled || form.IsDisposed) { SetBusy(false); return; }
                        code.Text = "";
                        login.Visible = true;
                        login.Enabled = true;
                        open.Visible = false;
                        status.Text = "登录未完成，请检查网络后重试。";
                        MessageBox.Show(form, ex.Message, "正版登录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    });
                }
            });
        };
        form.Show(this);
    }

    /// <summary>
    /// Copies the user code to the clipboard and opens the verification page. Both steps ignore
    /// failures so the code stays visible in the dialog.
    /// </summary>
    private static void OpenMicrosoftLogin(DeviceCodeInfo device)
    {
        if (device == null) return;
        try { Clipboard.SetText(device.UserCode); } catch { }
        try { Process.Start(device.VerificationUri); } catch { }
    }

    /// <summary>
    /// Validates the name, checks the script, builds the arguments and saves the settings before
    /// launching. busy stays set until the PowerShell process exits, which covers the whole game
    /// session.
    /// </summary>
    private void StartGame(MicrosoftSession session)
    {
        if (busy || updating) return;
        string name = session == null ? cboName.Text.Trim() : session.Name;
        if (!ValidName(name))
        {
            MessageBox.Show(this, "角色名只能用英文字母、数字和下划线，长度 3-16 位（不支持中文和特殊符号）。",
                "界桩客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            cboName.Focus();
            return;
        }
        string script = Path.Combine(root, "launcher.ps1");
        if (!File.Exists(script))
        {
            MessageBox.Show(this, "缺少 launcher.ps1，请重新解压完整客户端。",
                "界桩客户端", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Indexes into the parallel size tables. Index 0 gives "default" and no argument, and
        // index 3 gives "1920x1080" with "-Width 1920 -Height 1080".
        int mem = memValues[cboMemory.SelectedIndex];
        int si = cboSize.SelectedIndex;
        string sizeArg = "";
        string sizeVal;
        if (si == SizeFullIndex)
        {
            sizeVal = "full";
            sizeArg = " -Fullscreen";
        }
        else if (sizeW[si] > 0)
        {
            sizeVal = sizeW[si] + "x" + sizeH[si];
            sizeArg = " -Width " + sizeW[si] + " -Height " + sizeH[si];
        }
        else sizeVal = "default";
        // If the settings cannot be saved, the launch is abandoned before busy is set.
        try
        {
            File.WriteAllText(DataFile("玩家名.txt"), name, new UTF8Encoding(false));
            SaveNameHistory(name);
            File.WriteAllText(DataFile("启动设置.txt"), "memory=" + mem + "\r\nwindow=" + sizeVal + "\r\n", new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "无法保存设置：" + ex.Message, "界桩客户端",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        SetBusy(true);
        ThreadPool.QueueUserWorkItem(delegate(object state)
        {
            int code = -1;
            string error = null;
            try
            {
                string auth = "";
                // Premium launches add the UUID, access token and XUID to the script arguments.
                // Offline launches pass only the player name.
                if (session != null) auth = " -PremiumUuid " + session.Uuid + " -PremiumToken " + session.AccessToken + " -PremiumXuid \"" + session.Xuid + "\"";
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \""
                    + script + "\" -Player \"" + name + "\" -Memory " + mem + "M" + auth + sizeArg);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = root;
                // WaitForExit blocks this pool thread for as long as the game runs.
                Process p = Process.Start(psi);
                p.WaitForExit();
                code = p.ExitCode;
            }
            catch (Exception ex) { error = ex.Message; }
            this.BeginInvoke((MethodInvoker)delegate
            {
                SetBusy(false);
                if (error != null)
                {
                    MessageBox.Show(this, "启动失败：" + error, "界桩客户端",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Exit codes 0 and 1 count as a normal exit. Any other code shows the path to the
                // game log.
                if (code != 0 && code != 1)
                {
                    MessageBox.Show(this, "游戏异常退出（代码 " + code + "）。\r\n日志：.minecraft\\versions\\26.3-Fabric\\logs\\latest.log",
                        "界桩客户端", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
        });
    }

    /// <summary>
    /// Queries the server once on a pool thread. It then shows the online count and latency, or an
    /// unreachable state. Latency is green below 80 ms, amber below 200 ms and the warning colour
    /// above that.
    /// </summary>
    private void QueryServerAsync()
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            int online = 0, max = 0, latency = 0;
            bool ok = TryQueryServer(ServerHost, ServerPort, out online, out max, out latency);
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (ok)
                    {
                        lblDot.ForeColor = Color.FromArgb(52, 168, 116);
                        lblOnline.Text = "在线";
                        lblOnline.ForeColor = GreenDeep;
                        lblCount.Text = ServerHost + " · " + online + " / " + max + " 人在线";
                        lblLatency.Text = "延迟 " + latency + " ms";
                        lblLatency.ForeColor = latency < 80 ? GreenDeep : (latency < 200 ? Color.FromArgb(220, 160, 60) : Warn);
                    }
                    else
                    {
                        lblDot.ForeColor = Warn;
                        lblOnline.Text = "离线";
                        lblOnline.ForeColor = Warn;
                        lblCount.Text = ServerHost + " · 暂时连不上";
                        lblLatency.Text = "重试中…";
                        lblLatency.ForeColor = Warn;
                    }
                });
            }
            catch { }
        });
    }

    /// <summary>用 Minecraft 原生握手（状态 1）向服务器要一次状态 JSON。</summary>
    private static bool TryQueryServer(string host, int port, out int online, out int max, out int latency)
    {
        online = 0; max = 0; latency = 0;
        try
        {
            using (System.Net.Sockets.TcpClient tcp = new System.Net.Sockets.TcpClient())
            {
                // The connection attempt is abandoned after 3 seconds. Reads then time out after 4
                // seconds.
                IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(3000)) return false;
                tcp.EndConnect(ar);
                tcp.ReceiveTimeout = 4000;

                byte[] hostBytes = Encoding.UTF8.GetBytes(host);
                MemoryStream hs = new MemoryStream();
                hs.WriteByte(0x00);              // packet id = handshake
                WriteVarInt(hs, 767);            // protocol version
                WriteVarInt(hs, hostBytes.Length);
                hs.Write(hostBytes, 0, hostBytes.Length);
                // The port is sent as two big-endian bytes, so 25565 becomes 0x63 0xDD.
                hs.WriteByte((byte)(port >> 8));
                hs.WriteByte((byte)(port & 0xFF));
                WriteVarInt(hs, 1);              // next state = status

                MemoryStream packet = new MemoryStream();
                // Each packet is framed by a VarInt length that covers the packet id and its
                // fields.
                WriteVarInt(packet, (int)hs.Length);
                packet.Write(hs.ToArray(), 0, (int)hs.Length);

                System.Net.Sockets.NetworkStream ns = tcp.GetStream();
                ns.Write(packet.ToArray(), 0, (int)packet.Length);
                // The request has length 1 and packet id 0.
                ns.Write(new byte[] { 0x01, 0x00 }, 0, 2); // status request

                int respLen = ReadVarInt(ns);
                if (respLen <= 0) return false;
                byte[] buf = new byte[respLen];
                int got = 0;
                while (got < respLen)
                {
                    int n = ns.Read(buf, got, respLen - got);
                    if (n <= 0) break;
                    got += n;
                }
                // The reply must hold at least a packet id and some payload.
                if (got < 2) return false;
                int offset;
                // Skips only the packet-id VarInt. The decoded text still starts with the
                // string-length VarInt bytes, which the regex search below passes over.
                ReadVarInt(buf, 0, out offset);
                string json = Encoding.UTF8.GetString(buf, offset, got - offset);

                // Takes the first "online" and "max" numbers anywhere in the status JSON, without
                // parsing the JSON.
                Match mo = Regex.Match(json, @"""online""\s*:\s*(\d+)");
                Match mm = Regex.Match(json, @"""max""\s*:\s*(\d+)");
                if (mo.Success) online = int.Parse(mo.Groups[1].Value);
                if (mm.Success) max = int.Parse(mm.Groups[1].Value);

                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                byte[] num = BitConverter.GetBytes(now);
                // Java 是大端序（高位在前），需反转字节。
                if (BitConverter.IsLittleEndian) Array.Reverse(num);
                // A length of 9 covers one packet-id byte plus the 8-byte timestamp.
                byte[] pingReq = new byte[11];
                pingReq[0] = 9; pingReq[1] = 0x01;
                Buffer.BlockCopy(num, 0, pingReq, 2, 8);
                Stopwatch sw = Stopwatch.StartNew();
                ns.Write(pingReq, 0, pingReq.Length);
                int pongLen = ReadVarInt(ns);
                if (pongLen > 0)
                {
                    byte[] pb = new byte[pongLen];
                    int g = 0;
                    while (g < pongLen)
                    {
                        int n = ns.Read(pb, g, pongLen - g);
                        if (n <= 0) break;
                        g += n;
                    }
                    sw.Stop();
                    // Measures only from sending the ping to reading the full pong, so connect and
                    // status time are left out.
                    latency = (int)sw.ElapsedMilliseconds;
                }
                // Success depends only on finding the online count. A missing pong just leaves
                // latency at 0.
                return mo.Success;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes 7 bits per byte, lowest group first, with the high bit marking that more bytes
    /// follow. For example, 767 becomes 0xFF 0x05. Negative values are cast to uint and take five
    /// bytes.
    /// </summary>
    private static void WriteVarInt(Stream s, int value)
    {
        uint v = (uint)value;
        while (v >= 0x80)
        {
            s.WriteByte((byte)(v | 0x80));
            v >>= 7;
        }
        s.WriteByte((byte)v);
    }

    /// <summary>
    /// Returns -1 at end of stream, or after more than five continuation bytes, and callers treat
    /// that as failure. For example, 0xFF 0x05 reads back as 767.
    /// </summary>
    private static int ReadVarInt(Stream s)
    {
        int result = 0, shift = 0;
        while (true)
        {
            int b = s.ReadByte();
            if (b < 0) return -1;
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return result;
            shift += 7;
            if (shift > 35) return -1;
        }
    }

    /// <summary>
    /// used reports how many bytes were read. If the buffer ends before a terminating byte, it
    /// returns the partial value with used covering the rest of the buffer.
    /// </summary>
    private static int ReadVarInt(byte[] buf, int start, out int used)
    {
        used = 0;
        int result = 0, shift = 0, p = start;
        while (p < buf.Length)
        {
            int b = buf[p++];
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                used = p - start;
                return result;
            }
            shift += 7;
        }
        used = p - start;
        return result;
    }

    /// <summary>
    /// Windows Forms and the clipboard call in OpenMicrosoftLogin need a single-threaded apartment
    /// on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // 必须在第一次网络请求之前开启 TLS 1.2——还在用老版 .NET 的机子默认走 TLS 1.0/1.1，
        // 会导致走 HTTPS 的更新检查和下载请求直接握手失败。
        try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
        catch { }
        // 清掉上一次自更新遗留的旧启动器文件
        try
        {
            // The ".old" file left by a launcher swap in StartIncrementalUpdate can be deleted now
            // that the previous process has exited.
            string selfOld = Application.ExecutablePath + ".old";
            if (File.Exists(selfOld)) File.Delete(selfOld);
        }
        catch { }
        // Blocks until the main window closes.
        Application.Run(new JiezhuangLauncher());
    }
}

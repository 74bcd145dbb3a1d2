/*
 * Builds the XML body of a start-job request for the device OpenAPI from plain settings objects.
 * StartJobRequest.Serialize creates the request and writes registration, session, user, job type
 * and preview elements. It then passes the same StringBuilder to ScanSettings, ControlFileSettings
 * and ImageTransferProtocolSettings, which pass it on to their own nested settings. Each
 * SerializeTo appends an opening tag, its children and the matching closing tag, so the markup is
 * complete only when every nested call finishes. Most optional parts are skipped when null, and
 * booleans and enums are written as integers rather than as true/false or member names.
 */
using Renvolia.Serialization.Xml;
using Renvolia.WES.KonicaMinolta.OpenAPI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renvolia.WES.KonicaMinolta.Scan.Models
{
    /// <summary>
    /// Public fields that callers fill directly. Serialize only reads them, so the same instance
    /// can be serialized more than once.
    /// </summary>
    public class StartJobRequest
    {
        public KmFunctionVersion FunctionVersion;
        public KmApplicationRegistration ApplicationRegistration;
        public KmUser User;
        public String SessionId;
        public KmJobType JobType;
        public PrintSettings PrintSettings;
        /// <summary>
        /// Written as Preview 2 when true and 1 when false, the reverse of the 1-for-true encoding
        /// used by several nested settings.
        /// </summary>
        public Boolean ShowPreview;
        public ScanSettings ScanSettings;
        public ControlFileSettings ControlFileSettings;
        public ImageTransferProtocolSettings ImageTransferProtocolSettings;
        public BoxSettings BoxSettings;

        /// <summary>
        /// Creates a new KmOpenApiRequest for the AppReqExtStartJob operation and appends elements
        /// to its Body in a fixed order, so reordering the appends reorders the XML. The authKey is
        /// added only when it is non-empty, so null and "" both give a request with no operator
        /// auth key.
        /// </summary>
        public KmOpenApiRequest Serialize(String authKey)
        {
            KmOpenApiRequest req = new KmOpenApiRequest("AppReqExtStartJob", FunctionVersion);

            if (!String.IsNullOrEmpty(authKey))
            {
                req.AddOperatorAuthKey(authKey);
            }

            var reqBody = req.Body;

            // ApplicationRegistration and SessionId are written unconditionally, unlike User. The
            // app ID and session ID are XML-encoded as free text, while AppNo is appended as-is.
            reqBody.Append("<ApplicationRegistration><ID>").AppendXmlEncoded(ApplicationRegistration.AppId).Append("</ID><No>").Append(ApplicationRegistration.AppNo).Append("</No></ApplicationRegistration>");
            reqBody.Append("<Session><ID>").AppendXmlEncoded(SessionId).Append("</ID></Session>");
            // The User element is written only when a user is set, and both its ID and its name
            // are XML-encoded.
            if (User != null)
            {
                reqBody.Append("<User><ID>").AppendXmlEncoded(User.UserId).Append("</ID><Name>").AppendXmlEncoded(User.UserName).Append("</Name></User>");
            }

            // JobType is sent as its numeric enum value, so a member with value 3 becomes
            // <StartJobType>3</StartJobType>.
            reqBody.Append("<StartJobType>").Append((Int32)JobType).Append("</StartJobType>")
                .Append("<Preview>").Append(ShowPreview ? 2 : 1).Append("</Preview>");

            if (PrintSettings != null) throw new NotImplementedException("Start print job is not implemented");
            if (BoxSettings != null) throw new NotImplementedException("Start box job is not implemented");

            // The scan, control-file and image-transfer sections follow in this order, each only
            // when set, and each writes into the same body builder.
            if (ScanSettings != null)
            {
                // The tag name passed here is the same as the default of ScanSettings.SerializeTo.
                ScanSettings.SerializeTo(reqBody, "ScanSetting");
            }

            if (ControlFileSettings != null)
            {
                ControlFileSettings.SerializeTo(reqBody);
            }

            if (ImageTransferProtocolSettings != null)
            {
                ImageTransferProtocolSettings.SerializeTo(reqBody);
            }

            return req;
        }
    }

    public class BoxSettings
    {
        public Int64 BoxId;
        public Int64 DocId;
    }

    public class ImageTransferProtocolSettings
    {
        public EncryptionSettings Encription;
        public ImgTransfertProtocol Protocol;
        public FtpConfiguration FtpConfiguration;
        public WebDavConfiguration WebDavConfiguration;

        /// <summary>
        /// The tagName argument renames only the outer wrapper, not its children. The
        /// ImageTransfert/Security/Encription block is always written, even when Encription is
        /// null, so an Enable flag is always present.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "ImageTransferProtocolSetting")
        {
            sb.Append("<" + tagName + ">");

            sb.Append("<ImageTransfert><Security><Encription>")
                .Append("<Enable>").Append((Encription?.Enable ?? false) ? 1 : 2).Append("</Enable>");
            // Key and Iv are written only when encryption is enabled; otherwise they are left out
            // of the body.
            if (Encription?.Enable ?? false)
            {
                sb.Append("<Key>").AppendXmlEncoded(Encription.Key).Append("</Key>");
                sb.Append("<Iv>").AppendXmlEncoded(Encription.Iv).Append("</Iv>");
            }
            sb.Append("</Encription></Security></ImageTransfert>");


            // Protocol is written as its number, whichever configurations follow it.
            sb.Append("<Type>").Append((Int32)Protocol).Append("</Type>");

            // When both configurations are set, both are written, WebDAV first and then FTP.
            if (WebDavConfiguration != null)
            {
                WebDavConfiguration.SerializeTo(sb);
            }

            if (FtpConfiguration != null)
            {
                FtpConfiguration.SerializeTo(sb);
            }

            sb.Append("</" + tagName + ">");
        }
    }

    public class EncryptionSettings
    {
        public Boolean Enable;
        public String Key;
        public String Iv;
    }

    public class FtpConfiguration
    {
        public String Address;
        public Int32 Port;
        public String Folder;
        public String User;
        public String Password;
        public Boolean UseAnonymousCnx;
        public Boolean UseProxy;
        public Boolean UsePassiveMode;

        /// <summary>
        /// Fields are written in a fixed order. The three flags use 2 for true and 1 for false, so
        /// UseProxy = true gives &lt;Proxy&gt;2&lt;/Proxy&gt;.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "FtpConfiguration")
        {
            sb.Append("<" + tagName + ">");
            sb.Append("<Address>").AppendXmlEncoded(Address).Append("</Address>")
                .Append("<PortNo>").Append(Port).Append("</PortNo>")
                .Append("<Anonymous>").Append(UseAnonymousCnx ? 2 : 1).Append("</Anonymous>")
                .Append("<Proxy>").Append(UseProxy ? 2 : 1).Append("</Proxy>")
                .Append("<Passive>").Append(UsePassiveMode ? 2 : 1).Append("</Passive>");


            // User and Password are always written, even when UseAnonymousCnx is true, while
            // Folder is optional.
            sb.Append("<User>").AppendXmlEncoded(User).Append("</User>");
            sb.Append("<Password>").AppendXmlEncoded(Password).Append("</Password>");

            // A null or empty Folder drops the element entirely instead of writing an empty one.
            if (!String.IsNullOrEmpty(Folder))
                sb.Append("<Folder>").AppendXmlEncoded(Folder).Append("</Folder>");

            sb.Append("</" + tagName + ">");
        }
    }

    public class WebDavConfiguration
    {
        public String Address;
        public Int32 Port;
        public String Folder;
        public String UserName;
        public String Password;
        public Boolean Proxy;
        public Boolean EnableSsl;

        /// <summary>
        /// Unlike FtpConfiguration, Folder is always written here. Proxy and EnableSsl use 2 for
        /// true, so EnableSsl = true gives
        /// &lt;SslSetting&gt;&lt;Enable&gt;2&lt;/Enable&gt;&lt;/SslSetting&gt;.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "WebDavConfiguration")
        {
            sb.Append("<" + tagName + ">")
                .Append("<Address>").AppendXmlEncoded(Address).Append("</Address>")
                .Append("<PortNo>").Append(Port).Append("</PortNo>")
                .Append("<Folder>").AppendXmlEncoded(Folder).Append("</Folder>")
                .Append("<User>").AppendXmlEncoded(UserName).Append("</User>")
                .Append("<Password>").AppendXmlEncoded(Password).Append("</Password>")
                .Append("<Proxy>").Append(Proxy ? 2 : 1).Append("</Proxy>")
                .Append("<SslSetting><Enable>").Append(EnableSsl ? 2 : 1).Append("</Enable></SslSetting>")
                .Append("</" + tagName + ">");
        }
    }

    /// <summary>
    /// サーバで書類管理する際の設定
    /// </summary>
    public class ControlFileSettings
    {
        public String CategoryNode;
        public String JobTicketId;
        public CustomValue CustomValue;

        public void SerializeTo(StringBuilder sb, String tagName = "ControlFileSetting")
        {
            sb.Append("<" + tagName + ">");
            // CategoryNode and the job ticket ID are written unconditionally, and the CustomValue
            // block follows only when it is set.
            sb.Append("<CategoryNode>").AppendXmlEncoded(CategoryNode).Append("</CategoryNode>");
            sb.Append("<JobTicket><ID>").AppendXmlEncoded(JobTicketId).Append("</ID></JobTicket>");
            if (CustomValue != null)
            {
                // At both levels the entry count comes first as ArraySize. For example, two value
                // lists where the first holds three strings give an outer ArraySize of 2 and an
                // inner ArraySize of 3 for the first list.
                sb.Append("<CustomValue>")
                    .Append("<ID>").AppendXmlEncoded(CustomValue.Id).Append("</ID>")
                    .Append("<ValueListList>")
                    .Append("<ArraySize>").Append(CustomValue.ValueListList.Count).Append("</ArraySize>");
                // Each tuple is (list ID, values), and the items are written in List order.
                foreach (var valueList in CustomValue.ValueListList)
                {
                    sb.Append("<ValueList>")
                        .Append("<ID>").AppendXmlEncoded(valueList.Item1).Append("</ID>")
                        .Append("<ArraySize>").Append(valueList.Item2.Count).Append("</ArraySize>");
                    foreach (var value in valueList.Item2)
                    {
                        sb.Append("<Value>").AppendXmlEncoded(value).Append("</Value>");
                    }
                    sb.Append("</ValueList>");
                }
                sb.Append("</ValueListList>")
                    .Append("</CustomValue>");
            }
            sb.Append("</" + tagName + ">");
        }
    }
    /// <summary>
    /// カスタム値設定
    /// </summary>
    public class CustomValue
    {
        public String Id;
        /// <summary>
        /// Item1 is a value-list ID and Item2 holds its values. ControlFileSettings reads the outer
        /// Count and each inner Count, so none of these lists may be null when CustomValue is
        /// serialized.
        /// </summary>
        public List<(String, List<String>)> ValueListList;
    }

    public class KmUser
    {
        /// <summary>
        /// Both fields are XML-encoded into the User element when a user is set.
        /// </summary>
        public String UserId;
        public String UserName;
    }

    public class PrintSettings
    {

    }

    public class ScanSettings
    {

        public FileTypeSettings FileTypeSettings;

        public Int32? Sharpness;

        /// <summary>
        /// 読み取り解像度
        /// 240, 400, 600を指定できる。
        /// xまたはy方向に約5.6%の誤差がある。
        /// </summary>
        public KmScanResolution Resolution;

        /// <summary>
        /// カラー設定
        /// </summary>
        public KmScanColorSettings? ColorSettings;

        /// <summary>
        /// 原稿サイズ
        /// </summary>
        public KmScanSizeSettings ScanSizeSettings;

        public KmScanDirection? Direction;

        /// <summary>
        /// 原稿面
        /// </summary>
        public KmScanDuplexSettings? Duplex;

        /// <summary>
        /// 綴じ位置
        /// </summary>
        public KmScanBindingSettings? Binding;

        /// <summary>
        /// 原稿タイプ
        /// </summary>
        public OriginalTypeSettings OriginalTypeSettings;

        /// <summary>
        /// 背景除去
        /// </summary>
        public BackgroundRemovalSettings BackgroundRemovalSettings;


        /// <summary>
        /// 濃度
        /// </summary>
        public DensitySettings DensitySettings;

        /// <summary>
        /// 無効される可能性ありますけど、パラメータタイプをごまかして、入力漏れを防ぐためにクラスにした。
        /// 
        /// ※モノクロの場合だけ指定が可能
        /// </summary>
        public SettingDetails OriginalsSettings;

        /// <summary>
        /// ごみ除去
        /// 
        /// ※モノクロの場合だけ指定が可能
        /// </summary>
        public Boolean? DespeckleEnabled;


        /// <summary>
        /// 空白ページ削除
        /// </summary>
        public Boolean? BlankPagesRemoval;


        /// <summary>
        /// 製本原稿
        /// </summary>
        public BookOriginal BookOriginalSettings;

        /// <summary>
        /// 片面2ページ分割
        /// </summary>
        public Boolean? SeparateScan;

        /// <summary>
        /// Children are appended in a fixed order: file type, sharpness, resolution, color, size,
        /// direction, duplex, binding, original type, background removal, density, original
        /// details, despeckle, blank page, book original and separate scan. Resolution is the only
        /// child that is always written; every other child is skipped when null.
        /// </summary>
        public void SerializeTo(StringBuilder req, String tagName = "ScanSetting")
        {
            req.Append("<" + tagName + ">");
            {
                if (FileTypeSettings != null)
                {
                    FileTypeSettings.SerializeTo(req);
                }

                if(Sharpness != null)
                {
                    req.Append("<Sharpness><Value>").Append(Sharpness).Append("</Value></Sharpness>");
                }

                // Resolution is not nullable, so an unset field sends 0, the enum default.
                req.Append("<ResolutionSetting><Value>").Append((Int32)Resolution).Append("</Value></ResolutionSetting>");

                if (ColorSettings != null)
                {
                    req.Append("<ColorSetting><Value>").Append((Int32)(ColorSettings.Value)).Append("</Value></ColorSetting>");
                }

                if (ScanSizeSettings != null)
                {
                    ScanSizeSettings.SerializeTo(req);
                }

                if (Direction != null)
                {
                    req.Append("<DirectionSetting><Value>").Append((Int32)(Direction.Value)).Append("</Value></DirectionSetting>");
                }

                if (Duplex != null)
                {
                    req.Append("<Duplex><Value>").Append((Int32)(Duplex.Value)).Append("</Value></Duplex>");
                }

                if (Binding != null)
                {
                    req.Append("<BindingPositionSetting><Value>").Append((Int32)(Binding.Value)).Append("</Value></BindingPositionSetting>");
                }

                if (OriginalTypeSettings != null)
                {
                    OriginalTypeSettings.SerializeTo(req);
                }

                if(BackgroundRemovalSettings != null)
                {
                    BackgroundRemovalSettings.SerializeTo(req);
                }

                if(DensitySettings != null)
                {
                    DensitySettings.SerializeTo(req);
                }

                // SettingDetails writes its own SettingDetails tag, so the result nests as
                // <OriginalSetting><SettingDetails>…</SettingDetails></OriginalSetting>.
                if(OriginalsSettings != null)
                {
                    req.Append("<OriginalSetting>");
                    OriginalsSettings.SerializeTo(req);
                    req.Append("</OriginalSetting>");
                }

                if (DespeckleEnabled != null)
                {
                    // Despeckle uses 1 for true and 2 for false.
                    req.Append("<Despeckle><Value>").Append(DespeckleEnabled.Value ? 1 : 2).Append("</Value></Despeckle>");
                }

                if (BlankPagesRemoval != null)
                {
                    // One flag drives two elements with opposite encodings. True writes
                    // BlankPageRemoval 1 and DeleteBlankPageSetting 2, and false writes 2 and 1.
                    req.Append("<BlankPageRemoval><Value>").Append(BlankPagesRemoval.Value ? 1 : 2).Append("</Value></BlankPageRemoval>")
                        .Append("<DeleteBlankPageSetting><Value>").Append(BlankPagesRemoval.Value ? 2 : 1).Append("</Value></DeleteBlankPageSetting>");
                }

                if (BookOriginalSettings != null)
                {
                    BookOriginalSettings.SerializeTo(req);
                }

                if (SeparateScan != null)
                {
                    // SeparateScan uses 2 for true and 1 for false, the reverse of Despeckle
                    // above.
                    req.Append("<SeparateScan><Value>").Append(SeparateScan.Value ? 2 : 1).Append("</Value></SeparateScan>");
                }
            }
            req.Append("</" + tagName + ">");
        }
    }

    public class DensitySettings
    {
        public AutoManualEnum? Value;
        public DensityLevel? Level;


        /// <summary>
        /// 自動/手動以外を使用する際は以下のスキーマに注意してください。
        /// 「自動/手動」の場合のみ、自動濃度/手動濃度にそれぞれ子要素の指定が可能です。
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="tagName"></param>
        public void SerializeTo(StringBuilder sb, String tagName = "DensitySetting")
        {
            // A null Value writes nothing at all, not even the DensitySetting tag.
            if (Value != null)
            {
                sb.Append("<" + tagName + ">");
                sb.Append("<Value>").Append((Int32)(Value ?? AutoManualEnum.Auto)).Append("</Value>");
                // Level is sent only for Manual; a Level set together with any other Value is
                // dropped.
                if(Value == AutoManualEnum.Manual)
                {
                    if(Level != null)
                    {
                        sb.Append("<DensityLevel>").Append((Int32)(Level.Value)).Append("</DensityLevel>");
                    }
                }
                sb.Append("</" + tagName + ">");
            }
        }
    }

    public class BackgroundRemovalSettings
    {
        public AutoManualEnum? Value;
        public BgRemovalLevel Level;
        public BgRemovalType? Type;

        /// <summary>
        /// 自動/手動以外を使用する際は以下のスキーマに注意してください。
        /// 「自動/手動」の場合のみ、ADFの下地除去レベル
        /// フラットベッド下地除去レベルに値を指定します。
        /// 
        /// また「自動/手動」「手動」の場合のみ、下地除去の種類に値を指定します。
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="tagName"></param>
        public void SerializeTo(StringBuilder sb, String tagName = "BackgroundRemovalSetting")
        {
            sb.Append("<" + tagName + ">");
            // Unlike DensitySettings, this element is always written, and a null Value falls back
            // to 1.
            sb.Append("<Value>").Append(Value.HasValue ? (Int32)Value.Value : 1).Append("</Value>");
            // RemovalLevel is written only for Manual, while Type is written for any Value
            // whenever it is set.
            if(Value == AutoManualEnum.Manual)
            {
                sb.Append("<RemovalLevel>").Append((Int32)Level).Append("</RemovalLevel>");
            }
            if(Type != null)
            {
                sb.Append("<BackgroundRemovalType><Value>").Append((Int32)(Type.Value)).Append("</Value></BackgroundRemovalType>");
            }
            sb.Append("</" + tagName + ">");
        }
    }

    public class OriginalTypeSettings
    {
        public OriginalType OriginalType;
        public PhotoType? PhotoType;

        public void SerializeTo(StringBuilder sb, String tagName = "OriginalTypeSetting")
        {
            sb.Append("<" + tagName + ">");

            sb.Append("<Value>").Append((Int32)OriginalType).Append("</Value>");


            // PhotoType is written only for TextAndPhotoPrinted or PhotoPrinted. For any other
            // original type it is ignored, even when set.
            if (this.PhotoType != null)
            {
                if (OriginalType == OriginalType.TextAndPhotoPrinted
                    || OriginalType == OriginalType.PhotoPrinted)
                {
                    sb.Append("<PhotoType>").Append((Int32)(PhotoType.Value)).Append("</PhotoType>");
                }

            }
            sb.Append("</" + tagName + ">");
        }
    }

    public class BookOriginal
    {
        public Boolean? Enabled;
        public BookOutputMethod? OutputMethod;
        public OpeningMethod? OpeningMethod;
        public FrameErase FrameEraseSettings;
        /// <summary>
        /// Item1 is the on/off flag, written as Value 1 or 2, and Item2 is the width written as
        /// EraseWidth.
        /// </summary>
        public (Boolean, Single)? CenterEraseSettings;

        public void SerializeTo(StringBuilder sb, String tagName = "BookOriginal")
        {
            sb.Append("<" + tagName + ">");
            // Only Enabled == true gives 1; both false and null give 2.
            sb.Append("<Value>").Append(Enabled == true ? 1 : 2).Append("</Value>");
            if (OutputMethod != null) sb.Append("<OutputMethod>").Append((Int32)OutputMethod.Value).Append("</OutputMethod>");
            if (OpeningMethod != null) sb.Append("<OpeningMethod>").Append((Int32)OpeningMethod.Value).Append("</OpeningMethod>");
            if (FrameEraseSettings != null) FrameEraseSettings.SerializeTo(sb);
            if (CenterEraseSettings != null)
            {
                // The width uses one decimal and the invariant culture, so 10f becomes 10.0 and
                // the separator is a dot whatever the thread culture.
                sb.Append("<CenterErase>")
                    .Append("<Value>").Append(CenterEraseSettings.Value.Item1 ? 1 : 2).Append("</Value>")
                    .Append("<EraseWidth>").Append(CenterEraseSettings.Value.Item2.ToString("0.0", CultureInfo.InvariantCulture)).Append("</EraseWidth>")
                    .Append("</CenterErase>");
            }
            sb.Append("</" + tagName + ">");
        }
    }
    public class FrameErase
    {
        public Boolean? Enable;
        public FrameEraseType? FrameEraseType;
        public Single? EraseAmount;
        public SeparateEraseSettings Separate;

        public void SerializeTo(StringBuilder sb, String tagName = "FrameErase")
        {
            sb.Append("<" + tagName + ">");
            // As in BookOriginal, only Enable == true gives 1.
            sb.Append("<Value>").Append(Enable == true ? 1 : 2).Append("</Value>");
            if (FrameEraseType != null) sb.Append("<FrameEraseType>").Append((Int32)FrameEraseType.Value).Append("</FrameEraseType>");
            // EraseAmount is wrapped in EntireFrame, and Separate, when set, adds the per-side
            // amounts after it.
            if (EraseAmount != null) sb.Append("<EntireFrame><EraseAmount>").Append(EraseAmount.Value.ToString("0.0", CultureInfo.InvariantCulture)).Append("</EraseAmount></EntireFrame>");
            if (Separate != null) Separate.SerializeTo(sb);
            sb.Append("</" + tagName + ">");
        }
    }
    public class SeparateEraseSettings
    {
        public Single? Top;
        public Single? Bottom;
        public Single? Left;
        public Single? Right;

        /// <summary>
        /// Each side is written only when its amount is set, always with Value 1, so a Separate
        /// with all four sides null writes an empty Separate element. Amounts use the 0.0 invariant
        /// format, so 3.14f becomes 3.1.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "Separate")
        {
            sb.Append("<" + tagName + ">");
            if (Top != null) sb.Append("<Top><Value>1</Value><EraseAmount>").Append(Top.Value.ToString("0.0", CultureInfo.InvariantCulture)).Append("</EraseAmount></Top>");
            if (Bottom != null) sb.Append("<Bottom><Value>1</Value><EraseAmount>").Append(Bottom.Value.ToString("0.0", CultureInfo.InvariantCulture)).Append("</EraseAmount></Bottom>");
            if (Left != null) sb.Append("<Left><Value>1</Value><EraseAmount>").Append(Left.Value.ToString("0.0", CultureInfo.InvariantCulture)).Append("</EraseAmount></Left>");
            if (Right != null) sb.Append("<Right><Value>1</Value><EraseAmount>").Append(Right.Value.ToString("0.0", CultureInfo.InvariantCulture)).Append("</EraseAmount></Right>");
            sb.Append("</" + tagName + ">");
        }
    }

    /// <summary>
    /// 無効される可能性ありますけど、パラメータタイプをごまかして、入力漏れを防ぐためにクラスにした。
    /// </summary>
    public class SettingDetails
    {
        public MixedOriginal? MixedOriginal;

        public Boolean? ThinPaperOriginal;

        public Boolean? ZFoldedOriginal;

        public Boolean? LongOriginal;



        /// <summary>
        /// Each flag uses 1 for true and 2 for false and is skipped when null. MixedOriginal is
        /// written as its enum number.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "SettingDetails")
        {
            sb.Append("<" + tagName + ">");
            {
                if (MixedOriginal != null)
                {
                    sb.Append("<MixedOriginal>").Append((Int32)(MixedOriginal.Value)).Append("</MixedOriginal>");
                }

                if (ThinPaperOriginal != null)
                {
                    sb.Append("<ThinPaperOriginal>").Append(ThinPaperOriginal.Value ? 1 : 2).Append("</ThinPaperOriginal>");
                }

                if (ZFoldedOriginal != null)
                {
                    sb.Append("<ZFoldedOriginal>").Append(ZFoldedOriginal.Value ? 1 : 2).Append("</ZFoldedOriginal>");
                }

                if (LongOriginal != null)
                {
                    sb.Append("<LongOriginal>").Append(LongOriginal.Value ? 1 : 2).Append("</LongOriginal>");
                }
            }
            sb.Append("</" + tagName + ">");
        }
    }

    public class KmScanSizeSettings
    {
        public ScanSize Value;

        /// <summary>
        /// 定型紙
        /// </summary>
        public FixedFormSize FormSize;

        /// <summary>
        /// 特定サイズ
        /// </summary>
        public (Single, Single)? CustomSize;

        /// <summary>
        /// 写真サイズ
        /// </summary>
        public PhotoSize PhotoSize;

        public void SerializeTo(StringBuilder sb, String tagName = "ScanSizeSetting")
        {
            sb.Append("<" + tagName + ">");

            sb.Append("<Value>").Append((Int32)Value).Append("</Value>");

            // Value picks the detail that follows: StandardSize adds FixedFormSize, CustomSize
            // adds X and Y, and PhotoSize adds PhotoSize. Any other Value, or CustomSize with a
            // null CustomSize field, writes Value alone.
            if (Value == ScanSize.StandardSize)
            {
                sb.Append("<FixedFormSize>").Append((Int32)FormSize).Append("</FixedFormSize>");
            }
            else if (Value == ScanSize.CustomSize && CustomSize != null)
            {
                // X and Y use the invariant culture with no fixed format, so (210.5f, 297f) is
                // written as 210.5 and 297.
                sb.Append("<CustomSize>")
                    .Append("<X>").Append(CustomSize.Value.Item1.ToString(CultureInfo.InvariantCulture)).Append("</X>")
                    .Append("<Y>").Append(CustomSize.Value.Item2.ToString(CultureInfo.InvariantCulture)).Append("</Y>")
                    .Append("</CustomSize>");
            }
            else if (Value == ScanSize.PhotoSize)
            {
                sb.Append("<PhotoSize>").Append((Int32)PhotoSize).Append("</PhotoSize>");
            }

            sb.Append("</" + tagName + ">");
        }
    }

    public class FileTypeSettings
    {
        public FileTypeValue FileType;

        /// <summary>
        /// ページ設定
        /// </summary>
        public PageSettings PageSettings;


        /// <summary>
        /// PDF暗号化
        /// </summary>
        public PdfEncryption PdfEncryption;


        /// <summary>
        /// 署名
        /// </summary>
        public Signature Signature;




        /// <summary>
        /// PDFのアウトライン情報を作成する。
        /// trueを指定した場合、OCRの有無によらず、アウトライン情報が作成される。
        /// 読み取ったデータのファイル形式がPDFのみ有効。
        /// 
        /// 指定を省略した場合は「しない」が選択される
        /// </summary>
        public Boolean? OutlinePdf;

        /// <summary>
        /// PDF表示モード
        /// 
        /// 読み取ったデータのファイル形式がPDFのみ有効。
        /// </summary>
        public PdfViewModeSetting PdfViewModeSetting;


        /// <summary>
        /// 読み取ったデータのファイル形式がPDFのみ有効。
        /// 
        /// 指定を省略した場合は、「しない」が選択される
        /// </summary>
        public Boolean? PdfWebOptimizationValue;


        /// <summary>
        /// テキストされているPDFへ変換（≒OCR有効・無効）
        /// 
        /// 読み取ったデータのファイル形式がPDF（XPS）（1ファイル書き出し）の時のみ有効。
        /// </summary>
        public SearchablePdf SearchablePdf;

        /// <summary>
        /// PDFのプロパティ情報
        /// 
        /// 指定を省略した場合は新規プロパティ追加しない
        /// 
        /// 読み取ったデータのファイル形式がPDF（XPS）（1ファイル書き出し）の時のみ有効。
        /// </summary>
        public PdfDocumentProperties PdfDocProperties;

        /// <summary>
        /// 指定を省略した場合は「OCRしない」が選択される
        /// </summary>
        public OcrSettings OcrSettings;


        /// <summary>
        /// FileType is always written, and the PDF-related children follow in a fixed order, each
        /// only when set. They are written whatever FileType holds, so options set for another file
        /// type still appear in the output.
        /// </summary>
        public void SerializeTo(StringBuilder req, String tagName = "FileTypeSetting")
        {
            req.Append("<" + tagName + ">");

            req.Append("<Value>").Append((Int32)FileType).Append("</Value>");

            if (PageSettings != null)
            {
                PageSettings.SerializeTo(req);
            }
            if (PdfEncryption != null)
            {
                PdfEncryption.SerializeTo(req);
            }
            if (Signature != null)
            {
                Signature.SerializeTo(req);
            }
            if (OutlinePdf != null)
            {
                // The strings "1" and "2" are appended here instead of integers; the resulting
                // text is the same.
                req.Append("<OutlinePdf><Value>").Append(OutlinePdf.Value ? "1" : "2").Append("</Value></OutlinePdf>");
            }
            if(PdfViewModeSetting != null)
            {
                PdfViewModeSetting.SerializeTo(req);
            }
            if(PdfWebOptimizationValue != null)
            {
                req.Append("<PdfWebOptimization><Value>").Append(PdfWebOptimizationValue.Value ? 1 : 2).Append("</Value></PdfWebOptimization>");
            }
            if(SearchablePdf != null)
            {
                SearchablePdf.SerializeTo(req);
            }
            if(PdfDocProperties != null)
            {
                PdfDocProperties.SerializeTo(req);
            }
            if(OcrSettings != null)
            {
                OcrSettings.SerializeTo(req);
            }
            req.Append("</" + tagName + ">");
        }
    }


    /// <summary>
    /// データの出力形式を「テキスト検索可能なPDF」に設定している場合のみ有効
    /// </summary>
    public class OcrSettings
    {
        public Boolean Enabled;
        public KmLanguageCode? LangCode;
        public Boolean? AdjustRotation;
        public OcrOutputMethod? OutputMethod;

        /// <summary>
        /// Enabled is always written, 1 for true and 2 for false. Language, rotation and output
        /// method follow only when set, with language and method written as enum numbers.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "OcrSetting")
        {
            sb.Append("<" + tagName + ">")
                .Append("<Value>").Append(Enabled ? 1 : 2).Append("</Value>");
            if (LangCode != null)
            {
                sb.Append("<LanguageSelection>").Append((Int32)LangCode.Value).Append("</LanguageSelection>");
            }
            if (AdjustRotation != null)
            {
                sb.Append("<AdjustRotation>").Append(AdjustRotation.Value ? 1 : 2).Append("</AdjustRotation>");
            }
            if (OutputMethod != null)
            {
                sb.Append("<OutputMethod>").Append((Int32)OutputMethod.Value).Append("</OutputMethod>");
            }
            sb.Append("</" + tagName + ">");
        }
    }

    public class SearchablePdf
    {
        public Boolean? Enabled;
        public KmLanguageCode? LangCode;
        public Boolean? AdjustRotation;
        public Boolean? NameAutoExtraction;

        /// <summary>
        /// Same layout as OcrSettings, except that Enabled is nullable and only true gives 1, so
        /// null gives 2. NameAutoExtraction is written under the tag DocumentNameAutoExtraction.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "SearchablePDF")
        {
            sb.Append("<" + tagName + ">")
                .Append("<Value>").Append(Enabled == true ? 1 : 2).Append("</Value>");
            if (LangCode != null)
            {
                sb.Append("<LanguageSelection>").Append((Int32)LangCode.Value).Append("</LanguageSelection>");
            }
            if (AdjustRotation != null)
            {
                sb.Append("<AdjustRotation>").Append(AdjustRotation.Value ? 1 : 2).Append("</AdjustRotation>");
            }
            if (NameAutoExtraction != null)
            {
                sb.Append("<DocumentNameAutoExtraction>").Append(NameAutoExtraction.Value ? 1 : 2).Append("</DocumentNameAutoExtraction>");
            }
            sb.Append("</" + tagName + ">");
        }
    }



    public class PdfDocumentProperties
    {
        /// <summary>
        /// ファイル名設定をタイトルにするか
        /// 
        /// ※指定を省略した場合は「プロパティ情報を上書きしない」が選択される
        /// </summary>
        public Boolean? FileNameSetToTitle;

        public String Title;
        public String CreatedBy;
        public String Subtitle;
        public String Keyword;

        /// <summary>
        /// The text properties are written only when non-empty and are XML-encoded. Subtitle is
        /// written under the tag SubTitle.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "PDFDocumentProperties")
        {
            sb.Append("<" + tagName + ">");

            if (FileNameSetToTitle != null) sb.Append("<FileNameSetToTitle>").Append(FileNameSetToTitle.Value ? 1 : 2).Append("</FileNameSetToTitle>");

            if (!String.IsNullOrEmpty(Title)) sb.Append("<Title>").AppendXmlEncoded(Title).Append("</Title>");
            if (!String.IsNullOrEmpty(CreatedBy)) sb.Append("<CreatedBy>").AppendXmlEncoded(CreatedBy).Append("</CreatedBy>");
            if (!String.IsNullOrEmpty(Subtitle)) sb.Append("<SubTitle>").AppendXmlEncoded(Subtitle).Append("</SubTitle>");
            if (!String.IsNullOrEmpty(Keyword)) sb.Append("<Keyword>").AppendXmlEncoded(Keyword).Append("</Keyword>");

            sb.Append("</" + tagName + ">");
        }
    }
    public class PdfViewModeSetting
    {
        public Boolean Value;

        public PdfViewMode? ViewMode;

        /// <summary>
        /// Value uses 1 for true and 2 for false, and ViewMode follows as an enum number only when
        /// set.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "PdfViewModeSetting")
        {
            sb.Append("<" + tagName + ">")
                .Append("<Value>").Append(Value ? 1 : 2).Append("</Value>");
            if (ViewMode != null) { sb.Append("<ViewMode>").Append((Int32)ViewMode.Value).Append("</ViewMode>"); }
            sb.Append("</" + tagName + ">");
        }
    }
    public class Signature
    {
        public Boolean Value;

        public SignatureType? Type;

        /// <summary>
        /// Value uses 1 for true and 2 for false, and Type follows only when set.
        /// </summary>
        public void SerializeTo(StringBuilder sb, String tagName = "Signature")
        {
            sb.Append("<" + tagName + ">")
                .Append("<Value>").Append(Value ? 1 : 2).Append("</Value>");
            if (Type != null)
            {
                sb.Append("<Type>").Append((Int32)Type.Value).Append("</Type>");
            }
            sb.Append("</" + tagName + ">");
        }
    }

    public class PageSettings
    {
        /// <summary>
        /// ページ設定
        /// 1 1ページ
        /// 2 複数ページ
        /// 3 ページ分割
        /// </summary>
        public PageSettingsValue Value;

        /// <summary>
        /// ページ設定が「ページ分割」の場合のみ指定
        /// </summary>
        public Int32? SeparationNumber;

        public void SerializeTo(StringBuilder sb, String tagName = "PageSetting")
        {
            sb.Append("<" + tagName + ">")
                .Append("<Value>").Append((Int32)Value).Append("</Value>");
            // SeparationNumber is written only when Value is PageSeparation. A number set with any
            // other Value is dropped, and PageSeparation without a number simply leaves it out.
            if (SeparationNumber != null && Value == PageSettingsValue.PageSeparation)
            {
                sb.Append("<SeparationNumber>").Append(SeparationNumber).Append("</SeparationNumber>");
            }
            sb.Append("</" + tagName + ">");
        }
    }

    public class PdfEncryption
    {
        public Boolean Enabled;
        public EncryptionLevel? Level;
        public PrintingAllowedLevel? PrintingPermissionLevel;
        public Boolean? Extraction;
        public EncryptionTarget? EncryptionTarget;
        public ChangePermissionLevel? ChangePermissionLevel;
        public EncryptionType EncryptionType;

        public void SerializeTo(StringBuilder sb, String tagName = "PdfEncryption")
        {
            sb.Append("<" + tagName + ">");
            {
                // Encryption uses 2 for enabled and 1 for disabled. When it is disabled, only this
                // Value is written and every other field is ignored.
                sb.Append("<Value>").Append(Enabled ? 2 : 1).Append("</Value>");
                if (Enabled)
                {
                    if (Level != null)
                    {
                        sb.Append("<EncryptionLevelSetting><Value>").Append((Int32)Level.Value).Append("</Value></EncryptionLevelSetting>");
                    }
                    if (PrintingPermissionLevel != null)
                    {
                        sb.Append("<PrintingAllowedLevelSetting><Value>").Append((Int32)PrintingPermissionLevel.Value).Append("</Value></PrintingAllowedLevelSetting>");
                    }

                    // Extraction is always written when encryption is enabled, and a null
                    // Extraction counts as true and gives 2.
                    sb.Append("<Extraction><Value>").Append((Extraction ?? true) ? 2 : 1).Append("</Value></Extraction>");

                    if (EncryptionTarget != null)
                    {
                        sb.Append("<EncryptionTarget><Value>").Append((Int32)EncryptionTarget.Value).Append("</Value></EncryptionTarget>");
                    }
                    if (ChangePermissionLevel != null)
                    {
                        sb.Append("<ChangePermissionLevelSetting><Value>").Append((Int32)ChangePermissionLevel.Value).Append("</Value></ChangePermissionLevelSetting>");
                    }
                    // EncryptionType is a class, so a null value skips the password block; both
                    // passwords are XML-encoded.
                    if (EncryptionType != null)
                    {
                        sb.Append("<EncryptionType><Password>")
                            .Append("<EncryptedPassword>").AppendXmlEncoded(EncryptionType.EncryptedPassword).Append("</EncryptedPassword>")
                            .Append("<DocumentPermissionPassword>").AppendXmlEncoded(EncryptionType.DocumentPermissionPassword).Append("</DocumentPermissionPassword>")
                            .Append("</Password></EncryptionType>");
                    }
                }
            }
            sb.Append("</" + tagName + ">");
        }
    }

    public class EncryptionType
    {
        public String EncryptedPassword;
        public String DocumentPermissionPassword;
    }
}

/*
 * Shows a product or category image with browse and remove buttons, and records the user's change
 * locally instead of uploading it. Browsing compresses the chosen file into _pendingBytes.
 * Removing sets _clearRequested when there was an image to remove. BuildSyncRequest turns that
 * pending state into a request for the parent form to apply once the record is saved.
 * LoadPreviewAsync fetches the stored image for an existing record unless a local change already
 * exists, and the panel owns the preview bitmap, disposing it whenever it is replaced.
 */
using System.Net.Http;
using PelleVo.ApiClient;
using PelleVo.Services;
using PelleVo.UI.Helpers;

namespace PelleVo.UI.Controls;

/// <summary>
/// ECOMM-style product image panel with preview, browse, and remove.
/// Upload is deferred until the product record is saved.
/// </summary>
public sealed class ProductMasterImagePanel : Panel
{
    private readonly DorreViaApiClient _api;
    private readonly string _masterKind;
    private readonly int _productId;
    private readonly bool _isCategory;
    private readonly PictureBox _preview = new()
    {
        BorderStyle = BorderStyle.FixedSingle,
        SizeMode = PictureBoxSizeMode.Zoom,
        Width = 140,
        Height = 140,
        MinimumSize = new Size(140, 140)
    };
    private readonly Button _btnBrowse = new() { Text = "Browse…", AutoSize = true, MinimumSize = new Size(88, 28) };
    private readonly Button _btnClear = new() { Text = "Remove", AutoSize = true, MinimumSize = new Size(88, 28) };
    private byte[]? _pendingBytes;
    private string? _pendingFileName;
    private bool _clearRequested;
    /// <summary>
    /// Set by the constructor flag or by a successful preview fetch, so Remove works and removal is
    /// requested even before a preview has loaded.
    /// </summary>
    private bool _hadRemoteImage;

    public ProductMasterImagePanel(DorreViaApiClient api, string masterKind, int productId, bool hasExistingImage = false, bool isCategory = false, bool allowUpload = true, bool showCapture = true, bool async = true, bool showChangeButton = true)
    {
        _btnBrowse.Visible = showChangeButton;
        _api = api;
        _masterKind = masterKind;
        _productId = productId;
        _isCategory = isCategory;
        _hadRemoteImage = hasExistingImage;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(0, 4, 0, 8);

        var rightSide = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(12, 8, 0, 0)
        };
        rightSide.Controls.Add(_btnBrowse);
        rightSide.Controls.Add(_btnClear);

        var hintIcon = new PictureBox
        {
            Image = HelpIconFactory.Create(size: 22),
            SizeMode = PictureBoxSizeMode.CenterImage,
            Size = new Size(28, 28),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 0, 6)
        };
        hintIcon.Click += (_, _) => ShowUploadGuide();

        var hintTip = new ToolTip();
        hintTip.SetToolTip(hintIcon, "Image upload size guide");
        rightSide.Controls.Add(hintIcon);
        // Index 0 moves the help icon above the two buttons in the top-down flow.
        rightSide.Controls.SetChildIndex(hintIcon, 0);

        var content = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Dock = DockStyle.Fill
        };
        content.Controls.Add(_preview);
        content.Controls.Add(rightSide);

        var column = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Dock = DockStyle.Fill
        };
        column.Controls.Add(content);
        Controls.Add(column);

        _btnBrowse.Click += (_, _) => BrowseImage();
        _btnClear.Click += (_, _) => ClearImage();
        // The preview is still empty at this point, so Remove starts enabled only when
        // hasExistingImage was passed.
        UpdateClearButtonState();
    }

    private string BuildUploadHint()
    {
        if (_isCategory)
            return ProductImageUploadGuide.CategoryHint();

        string? mobile = null;
        string? ecomm = null;
        var settings = SessionContext.Bootstrap?.Settings;
        // Missing settings leave these values null, and they are passed on unchanged to the guide
        // text.
        settings?.TryGetValue("UiBillingProductCardSizeMobile", out mobile);
        settings?.TryGetValue("UiEcommProductCardSize", out ecomm);
        return ProductImageUploadGuide.MasterProductHint(mobile, ecomm);
    }

    private void ShowUploadGuide()
    {
        var title = _isCategory ? "Category image — upload guide" : "Product image — upload guide";
        MessageBox.Show(FindForm(), BuildUploadHint(), title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Returns pending sync instructions for the parent form.</summary>
    public ProductImageSyncRequest? BuildSyncRequest()
    {
        // Null means nothing changed: no new bytes and no removal request.
        if (!_clearRequested && (_pendingBytes == null || _pendingBytes.Length <= 0))
            return null;

        return new ProductImageSyncRequest
        {
            NewImageBytes = _pendingBytes,
            NewImageFileName = _pendingFileName,
            ClearImage = _clearRequested && _pendingBytes == null
        };
    }

    public async Task LoadPreviewAsync()
    {
        // Skips unsaved records (id 0 or less) and keeps a freshly browsed image from being
        // overwritten by the stored one.
        if (_productId <= 0 || (_pendingBytes?.Length ?? 0) > 0)
            return;

        // A pending removal keeps the preview blank instead of refetching the image it would
        // remove.
        if (_clearRequested)
        {
            SetPreviewImage(null);
            return;
        }

        _api.SetBearerToken(SessionContext.BearerToken);
        var bytes = await _api.GetBinaryAsync(ProductImageUploadHelper.PreviewRoute(_masterKind, _productId));
        // A null or empty response blanks the preview but does not reset _hadRemoteImage.
        if (bytes is { Length: > 0 })
        {
            _hadRemoteImage = true;
            SetPreviewFromBytes(bytes);
        }
        else
        {
            SetPreviewImage(null);
        }
    }

    private void BrowseImage()
    {
        using var dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp" };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
            return;

        try
        {
            // Errors during compression are shown as a warning, and the previous pending state is
            // left untouched.
            var (bytes, name) = ImageCompressionHelper.CompressImageFile(dlg.FileName);
            _pendingBytes = bytes;
            _pendingFileName = name;
            _clearRequested = false;
            SetPreviewFromBytes(bytes);
            UpdateClearButtonState();
        }
        catch (Exception ex)
        {
            MessageBox.Show(FindForm(), ex.Message, "Image", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ClearImage()
    {
        _pendingBytes = null;
        _pendingFileName = null;
        // On a record with no image, Remove leaves _clearRequested false, so BuildSyncRequest
        // still returns null.
        _clearRequested = _hadRemoteImage || _preview.Image != null;
        SetPreviewImage(null);
        UpdateClearButtonState();
    }

    private void UpdateClearButtonState()
    {
        // Enabled while a preview is shown, or while a stored image exists that has not yet been
        // marked for removal.
        _btnClear.Enabled = _preview.Image != null || (_hadRemoteImage && !_clearRequested);
    }

    private void SetPreviewFromBytes(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            // An image from Image.FromStream depends on its stream, so it is copied into a new
            // Bitmap before both are disposed. Undecodable bytes blank the preview instead.
            using var img = Image.FromStream(ms, false, false);
            SetPreviewImage(new Bitmap(img));
        }
        catch
        {
            SetPreviewImage(null);
        }
    }

    private void SetPreviewImage(Image? image)
    {
        // The old bitmap is disposed before replacement; passing null simply clears the preview.
        _preview.Image?.Dispose();
        _preview.Image = image;
        UpdateClearButtonState();
    }

    protected override void Dispose(bool disposing)
    {
        // The panel disposes the bitmap it created, because it is the owner of that image.
        if (disposing)
            _preview.Image?.Dispose();
        base.Dispose(disposing);
    }
}

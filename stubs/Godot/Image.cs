// Stand-in for the Godot 4 C# API's Image (RGBA8 pixels in memory; PNG read with StbImageSharp and
// written with StbImageWriteSharp) and textures: Texture2D, ImageTexture, CompressedTexture2D (a
// loaded .png), AtlasTexture (a region of another texture) and ViewportTexture (nothing is rendered,
// so its image is a blank one of the viewport's size).
using System;
using System.IO;

namespace Godot
{
	public partial class Image : Resource
	{
		/// <summary>
		/// Pixels live in one byte array, four bytes per pixel in RGBA order, and only that format
		/// is supported, unlike Godot's Image, which holds many formats.
		/// </summary>
		public enum Format { Rgba8 = 5 }

		private int _width;
		private int _height;
		private byte[] _data = Array.Empty<byte>();

		public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
		{
			var image = new Image();
			image.SetData(width, height, useMipmaps, format, new byte[width * height * 4]);
			return image;
		}

		internal static Image LoadFromFile(string path)
		{
			var image = new Image();
			return image.Load(path) == Error.Ok ? image : null;
		}

		internal Error Load(string path)
		{
			string file = ProjectSettings.GlobalizePath(path);
			if (!File.Exists(file))
				return Error.FileNotFound;
			// StbImageSharp throws on data it cannot decode, where Godot's Image.Load returns an
			// error code.
			var png = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(file), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			SetData(png.Width, png.Height, false, Format.Rgba8, png.Data);
			return Error.Ok;
		}

		public Error SavePng(string path)
		{
			try
			{
				using var stream = File.Create(ProjectSettings.GlobalizePath(path));
				new StbImageWriteSharp.ImageWriter().WritePng(_data, _width, _height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
			}
			catch (IOException)
			{
				return Error.FileCantWrite;
			}
			return Error.Ok;
		}

		public int GetWidth() => _width;
		public int GetHeight() => _height;
		public Vector2I GetSize() => new Vector2I(_width, _height);

		/// <summary>
		/// useMipmaps is ignored, and the length of data is not checked against width * height * 4,
		/// while Godot reports an error on a size mismatch.
		/// </summary>
		public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
		{
			if (format != Format.Rgba8)
				throw new NotSupportedException("The stand-in Image holds RGBA8 pixels only.");
			_width = width;
			_height = height;
			_data = (byte[])data.Clone();
		}

		public Color GetPixel(int x, int y)
		{
			if (!InBounds(x, y))
				return new Color(0, 0, 0, 0);
			int i = (y * _width + x) * 4;
			return new Color(_data[i] / 255f, _data[i + 1] / 255f, _data[i + 2] / 255f, _data[i + 3] / 255f);
		}

		public Color GetPixelv(Vector2I point) => GetPixel(point.X, point.Y);

		public void SetPixel(int x, int y, Color color)
		{
			if (!InBounds(x, y))
				return;
			int i = (y * _width + x) * 4;
			_data[i] = Byte(color.R);
			_data[i + 1] = Byte(color.G);
			_data[i + 2] = Byte(color.B);
			_data[i + 3] = Byte(color.A);
		}

		public void Fill(Color color)
		{
			byte[] pixel = { Byte(color.R), Byte(color.G), Byte(color.B), Byte(color.A) };
			for (int i = 0; i < _data.Length; i++)
				_data[i] = pixel[i % 4];
		}

		internal Image GetRegion(Rect2I region)
		{
			var image = CreateEmpty(region.Size.X, region.Size.Y, false, Format.Rgba8);
			for (int y = 0; y < region.Size.Y; y++)
				for (int x = 0; x < region.Size.X; x++)
					image.SetPixel(x, y, GetPixel(region.Position.X + x, region.Position.Y + y));
			return image;
		}

		internal Image Copy()
		{
			var image = new Image();
			image.SetData(_width, _height, false, Format.Rgba8, _data);
			return image;
		}

		private bool InBounds(int x, int y)
		{
			if (x >= 0 && y >= 0 && x < _width && y < _height)
				return true;
			GD.PushError($"Pixel ({x}, {y}) is out of bounds ({_width}x{_height}).");
			return false;
		}

		private static byte Byte(float channel) => (byte)Math.Clamp(MathF.Round(channel * 255f), 0f, 255f);
	}

	public partial class Texture2D : Resource
	{
		public virtual int GetWidth() => 0;
		public virtual int GetHeight() => 0;
		public virtual Image GetImage() => null;
		public Vector2 GetSize() => new Vector2(GetWidth(), GetHeight());
	}

	public partial class ImageTexture : Texture2D
	{
		private Image _image;

		public static ImageTexture CreateFromImage(Image image)
		{
			var texture = new ImageTexture();
			texture.SetImage(image);
			return texture;
		}

		public void SetImage(Image image) => _image = image.Copy();

		// As in Godot, an update must keep the texture's size; SetImage changes it.
		public void Update(Image image)
		{
			if (_image != null && (image.GetWidth() != _image.GetWidth() || image.GetHeight() != _image.GetHeight()))
			{
				GD.PushError("The new image dimensions must match the texture size.");
				return;
			}
			_image = image.Copy();
		}

		public override int GetWidth() => _image?.GetWidth() ?? 0;
		public override int GetHeight() => _image?.GetHeight() ?? 0;
		public override Image GetImage() => _image?.Copy();
	}

	public partial class CompressedTexture2D : Texture2D
	{
		private readonly Image _image;

		internal CompressedTexture2D(Image image) { _image = image; }

		public override int GetWidth() => _image?.GetWidth() ?? 0;
		public override int GetHeight() => _image?.GetHeight() ?? 0;
		public override Image GetImage() => _image?.Copy();
	}

	public partial class AtlasTexture : Texture2D
	{
		public Texture2D Atlas { get; set; }
		public Rect2 Region { get; set; }

		public override int GetWidth() => Region.Size.X > 0 ? (int)Region.Size.X : Atlas?.GetWidth() ?? 0;
		public override int GetHeight() => Region.Size.Y > 0 ? (int)Region.Size.Y : Atlas?.GetHeight() ?? 0;

		public override Image GetImage() => Atlas?.GetImage()?.GetRegion(new Rect2I(
			(int)Region.Position.X, (int)Region.Position.Y, GetWidth(), GetHeight()));
	}

	public partial class ViewportTexture : Texture2D
	{
		private readonly Viewport _viewport;

		internal ViewportTexture(Viewport viewport) { _viewport = viewport; }

		public override int GetWidth() => (int)_viewport.GetVisibleRect().Size.X;
		public override int GetHeight() => (int)_viewport.GetVisibleRect().Size.Y;
		public override Image GetImage() => Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Format.Rgba8);
	}
}

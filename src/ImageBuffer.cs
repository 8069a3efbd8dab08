/*
 * Holds one 8-bit grayscale frame as a byte array plus an optional Bitmap. Camera code fills
 * Width, Height and DataBuffer. The Bitmap constructor instead copies pixel rows out of an
 * existing bitmap. The Bitmap property builds a bitmap with the indexed copy in Fill() on first
 * access. Fill(ref) builds one by rewriting an in-memory BMP file. Clone deep-copies the byte
 * array and clones the bitmap.
 */
using System;
using System.Drawing;
using System.Linq;

using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;

namespace DordaRel.MixCamera
{
    public class ImageBuffer : ICloneable, IDisposable
    {

        #region Constructors
        public ImageBuffer()
        {
        }
        /// <summary>
        /// Keeps the given bitmap as the backing bitmap and copies its pixel memory into
        /// DataBuffer.
        /// </summary>
        public ImageBuffer(Bitmap bmp)
        {
            if (bmp == null)
                throw new ArgumentNullException("bmp");
            bitmap = bmp;
            Width = bmp.Width;
            Height = bmp.Height;
            ReadDataFromBmp(bmp);

        }

        #endregion

        #region Fields
        private Bitmap bitmap = null;

        #endregion
        #region Properties

        /// <summary>Width of the image represented by the buffer.</summary>
        public int Width { get; set; }

        /// <summary>Height of the image represented by the buffer.</summary>
        public int Height { get; set; }

        /// <summary>Data memory block.</summary>
        public byte[] DataBuffer { get; set; }

        /// <summary>Pixel format of the buffer.</summary>
        public ImgFormat ImageFormat { get; set; }
        /// <summary>
        /// 是否已经拷贝过缓存
        /// </summary>
        public bool IsBufferCopyed { get; set; } 
        /// <summary>
        /// Bitmap built from the data buffer on first access
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                // Fill() replaces bitmap, so reading this property on an instance with no bitmap
                // creates one from DataBuffer.
                if (bitmap == null)
                {
                    Fill();
                }
                return bitmap;
            }
            set { bitmap = value; }
        }
        #endregion
        #region IClonable implementation
        /// <summary>Make complete copy of the object including backing bitmap and copy pixel data arrays.</summary>
        /// <returns>returns copy of the current object.</returns>
        public ImageBuffer Clone()
        {
            ImageBuffer newimg = new ImageBuffer()
            {
                Width = Width,
                Height = Height,
                ImageFormat = ImageFormat,
            };

            // Reading this.Bitmap builds the source's bitmap if it has none yet, so cloning can
            // create a bitmap on the original too.
            if (this.Bitmap != null)
                newimg.Bitmap = (Bitmap)this.Bitmap.Clone();

            if (this.DataBuffer != null)
            {
                newimg.DataBuffer = new byte[this.DataBuffer.Length];
                Buffer.BlockCopy(this.DataBuffer, 0, newimg.DataBuffer, 0, this.DataBuffer.Length);
            }
            return newimg;
        }
        object ICloneable.Clone()
        {
            return this.Clone();
        }


        #endregion

        /// <summary>将DataBuffer 转为8位灰度Bitmap,尺寸或长度不对时直接返回</summary>
        public void Fill(ref Bitmap bitmap)
        {

            // Needs at least Width*Height bytes. Any extra bytes are ignored.
            if (!(Width > 0 && Height > 0 && DataBuffer != null) || DataBuffer.Length < Width * Height)
            {
                return;
            }

            bitmap = new Bitmap(Width, Height, PixelFormat.Format8bppIndexed);
            MemoryStream memoryStream = new MemoryStream();
            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
            memoryStream.Flush();
            // BMP rows are padded to a multiple of 4 bytes. Example: Width 10 gives (80+31)/32*4 =
            // 12 bytes per row, so emptyBit = 2.
            int emptyBit = ((Width * 8 + 31) / 32 * 4 - Width);
            int len_total = ((Width * 8 + 31) / 32 * 4) * Height;
            // Bytes 10 to 13 of a BMP file hold the offset of the pixel data, which is also where
            // the palette ends.
            int startPos = ReadData(memoryStream, 10, 4);
            // 修改调色版 
            int paletteStart = 14 + 40;
            int paletteEnd = startPos;
            int k = 0;
            for (int ncolorpos = paletteStart; ncolorpos < paletteEnd; ncolorpos += 4)
            {
                byte[] line = new byte[] { (byte)k, (byte)k, (byte)k, (byte)0 };
                k++;
                memoryStream.Position = ncolorpos;
                memoryStream.Write(line, 0, 4);
            }
            byte[] pixsData = new byte[len_total];
            int len_img = Width + emptyBit;
            // BMP stores rows bottom-up, so source row j goes to file row Height-1-j. Example:
            // with Height 3, source row 2 is written first.
            for (int j = Height - 1; j >= 0; j--)
            {
                int m = Height - j - 1;
                for (int i = 0; i < Width; i++)
                {
                    pixsData[m * len_img + i] = DataBuffer[j * Width + i];
                }
            }
            memoryStream.Position = startPos;
            memoryStream.Write(pixsData, 0, len_total);
            memoryStream.Flush();
            // The stream must stay open while this bitmap is alive, since GDI+ reads the image
            // from it. The blank bitmap that was saved to it is no longer needed.
            bitmap.Dispose();
            bitmap = new Bitmap(memoryStream);

        }




        public void Dispose()
        {
            this.DataBuffer = null;
            if (this.bitmap != null)
            {
                this.bitmap.Dispose();
                this.bitmap = null;
            }
            
        }

        static private Int32 ReadData(MemoryStream curStream, Int32 startPosition, Int32 length)
        {
            Byte[] data = new Byte[length];
            curStream.Position = startPosition;
            curStream.Read(data, 0, length);
            // Reads a little-endian 32-bit value on little-endian hosts, which matches the BMP
            // field.
            return BitConverter.ToInt32(data, 0);
        }
        public void Fill()
        {
            // A gray ramp is written into all 256 palette entries so that byte values display as
            // gray levels.
            bitmap = new Bitmap(Width, Height, PixelFormat.Format8bppIndexed);
            System.Drawing.Imaging.BitmapData btmpData = null;
            if (bitmap.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                ColorPalette pal = bitmap.Palette;
                for (int i = 0; i < 256; i++)
                {
                    pal.Entries[i] = Color.FromArgb(i, i, i);
                }
                bitmap.Palette = pal;
            }
            btmpData = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);

            //Copy the data from the managed byte array (source) to the bitmap's pixel memory (destination).
            IntPtr ptrToPixels = btmpData.Scan0;
            // The source rows are tightly packed at Width bytes each. GDI+ pads 8-bit rows to a
            // multiple of 4 bytes.
            int stride = Width;

            // A single copy works only when no padding exists, as with Width 640. With Width 10
            // the stride is 12, so each row is copied separately, leaving the 2 padding bytes
            // untouched.
            if (stride == btmpData.Stride)
            {
                Marshal.Copy(this.DataBuffer, 0, ptrToPixels, btmpData.Stride * Height);
            }
            else
            {
                // 复制时跳过scan对齐的空位
                for (int i = 0; i < Height; i++)
                {
                    Marshal.Copy(this.DataBuffer, i * stride, new IntPtr(ptrToPixels.ToInt64() + i * btmpData.Stride), Width);
                }
            }
            bitmap.UnlockBits(btmpData);

        }
        private void ReadDataFromBmp(Bitmap bmp)
        {
            if (bmp == null)
                return;
            BitmapData btmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, bmp.PixelFormat);
            IntPtr ptrToPixels = btmpData.Scan0;
            // DataBuffer keeps the bitmap's own pixel format and padded stride, Stride*Height
            // bytes, not Width*Height.
            DataBuffer = new byte[btmpData.Stride * btmpData.Height];
            Marshal.Copy(ptrToPixels, DataBuffer, 0, DataBuffer.Length);
            bmp.UnlockBits(btmpData);
        }


    }


}

/* Stand-in for user32.dll's DestroyIcon, which Mono lacks. Under Mono, Bitmap.GetHicon returns a
   libgdiplus image, so destroying the icon means disposing that image. */
int GdipDisposeImage(void *image);

int DestroyIcon(void *handle)
{
    return GdipDisposeImage(handle) == 0;
}

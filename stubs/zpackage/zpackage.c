/*
 * Stand-in for the vendor's native installer library zpackage.dll / zpackage-x64.dll,
 * which can't be had here. Written from its caller, MainForm.InstallPackage:
 *
 *   installPackage(file, location, key, progress)
 *
 * file and location arrive as zero-terminated UTF-8 strings. The .vpkg is read as a zip
 * archive (by libarchive) and each of its entries is written under location. progress is
 * told the percentage done (0 to 100); when it answers nonzero, the install stops.
 * The result is 0 when the package was installed, nonzero otherwise. key is not used.
 *
 * Built by src/CybeTia.csproj with gcc into the output folder as libzpackage-x64.so,
 * the name under which Mono finds "zpackage-x64.dll".
 */
#include <archive.h>
#include <archive_entry.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

typedef intptr_t (*progress_callback)(intptr_t percent);

static int copy_data(struct archive *in, struct archive *out)
{
    const void *buffer;
    size_t size;
    la_int64_t offset;
    int r;

    while ((r = archive_read_data_block(in, &buffer, &size, &offset)) == ARCHIVE_OK)
    {
        if (archive_write_data_block(out, buffer, size, offset) != ARCHIVE_OK)
            return ARCHIVE_FATAL;
    }
    return r == ARCHIVE_EOF ? ARCHIVE_OK : ARCHIVE_FATAL;
}

intptr_t installPackage(const char *file, const char *location, int key, progress_callback progress)
{
    struct stat packageStat;
    struct archive *in;
    struct archive *out;
    struct archive_entry *entry;
    char path[4096];
    intptr_t result = 0;
    int r;

    (void)key;
    if (stat(file, &packageStat) != 0 || packageStat.st_size == 0)
        return 1;

    in = archive_read_new();
    archive_read_support_format_zip(in);
    out = archive_write_disk_new();
    archive_write_disk_set_options(out, ARCHIVE_EXTRACT_TIME);

    if (archive_read_open_filename(in, file, 10240) != ARCHIVE_OK || progress(0) != 0)
        result = 1;

    while (result == 0 && (r = archive_read_next_header(in, &entry)) != ARCHIVE_EOF)
    {
        if (r != ARCHIVE_OK)
        {
            result = 1;
            break;
        }
        snprintf(path, sizeof(path), "%s%s", location, archive_entry_pathname(entry));
        archive_entry_set_pathname(entry, path);
        if (archive_write_header(out, entry) != ARCHIVE_OK || copy_data(in, out) != ARCHIVE_OK
            || archive_write_finish_entry(out) != ARCHIVE_OK)
        {
            result = 2;
            break;
        }
        if (progress((intptr_t)(archive_filter_bytes(in, -1) * 100 / packageStat.st_size)) != 0)
            result = 3;
    }

    if (result == 0 && progress(100) != 0)
        result = 3;

    archive_read_free(in);
    archive_write_free(out);
    return result;
}

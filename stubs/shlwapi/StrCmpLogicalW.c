/*
 * STAND-IN for StrCmpLogicalW from Windows' shlwapi.dll, the one member ExplorerOrder calls; Mono
 * loads it as libshlwapi.so beside the app. Compares two UTF-16 strings the way Explorer sorts
 * names: runs of digits by their numeric value, everything else letter by letter ignoring case.
 */
#include <stdint.h>

static int is_digit(uint16_t c) { return c >= '0' && c <= '9'; }
static uint16_t fold(uint16_t c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

int StrCmpLogicalW(const uint16_t *left, const uint16_t *right)
{
    while (*left && *right)
    {
        if (is_digit(*left) && is_digit(*right))
        {
            while (*left == '0') left++;
            while (*right == '0') right++;
            int length_left = 0, length_right = 0;
            while (is_digit(left[length_left])) length_left++;
            while (is_digit(right[length_right])) length_right++;
            if (length_left != length_right) return length_left < length_right ? -1 : 1;
            for (int i = 0; i < length_left; i++)
                if (left[i] != right[i]) return left[i] < right[i] ? -1 : 1;
            left += length_left;
            right += length_right;
            continue;
        }
        if (fold(*left) != fold(*right)) return fold(*left) < fold(*right) ? -1 : 1;
        left++;
        right++;
    }
    return *left ? 1 : *right ? -1 : 0;
}

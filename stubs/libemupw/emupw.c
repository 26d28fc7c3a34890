/* Stand-in for the native Envoy password library libemupw.so: emupwGetMobilePasswd derives
   nothing; it writes an empty string into the output buffer and returns 0. */
int emupwGetMobilePasswd(const char *serial_number, const char *user, const char *domain,
                         char *out_buf, unsigned int buf_len)
{
    if (out_buf != 0 && buf_len > 0)
        out_buf[0] = '\0';
    return 0;
}

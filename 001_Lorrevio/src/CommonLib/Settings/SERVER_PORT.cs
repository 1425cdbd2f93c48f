namespace CommonLib.Settings
{
    public enum SERVER_PORT { HTTP_PORT, HTTPS_PORT, MAIN_MONITORING_PORT, DEVICES_PORT };
}

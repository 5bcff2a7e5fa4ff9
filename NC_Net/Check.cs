/*
 * Holds one check result to report: host, optional service description, plugin text and status
 * code, stamped with the local time when the object is built.
 */
using System;


public class Check_output {
    public int return_code;
    public string host_name;
    public string svc_description;
    public string plugin_output;
    public System.DateTime check_time;

    public Check_output(string host, string service_desc, string ext_output, int ret_code) {
        return_code = ret_code;
        host_name = host;
        svc_description = service_desc;
        plugin_output = ext_output;
        check_time = System.DateTime.Now;
    } // end constructor 1



    public Check_output(string host, string ext_output, int ret_code) {
        return_code = ret_code;
        host_name = host;
        svc_description = "";
        plugin_output = ext_output;
        check_time = System.DateTime.Now;
    } // end constructor 2


    /// <summary>
    /// Goes through the four-argument constructor, so the copy gets a fresh check_time instead of
    /// the original's.
    /// </summary>
    public Check_output copy() {
        return new Check_output(host_name, svc_description, plugin_output, return_code);
    }

}

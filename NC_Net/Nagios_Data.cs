using System;
using System.Collections;

namespace NC_Net {
    /// <summary>
    /// Holds the latest result for each service description, in the order of each one's last
    /// update.
    /// </summary>
    class service_check_data {
        ArrayList stored_checks;
        /// <summary>
        /// Constructor for service_check_data
        /// </summary>
        public service_check_data() {
            stored_checks = new ArrayList();
        }


        /// <summary>
        /// Adds a check to the list
        /// </summary>
        /// <param name="check_result"></param>
        public void add_check(Check_output check_result) {

            if (stored_checks.Count == 0) {
                stored_checks.Add(check_result.copy());
                return;
            } // no checks added yet


            foreach (Check_output ck in stored_checks) {
                if (ck.svc_description.Equals(check_result.svc_description)) {
                    // Returning right after Remove stops the foreach from advancing over the
                    // changed ArrayList, which would throw.
                    stored_checks.Remove(ck);
                    stored_checks.Add(check_result.copy());
                    return;
                }
            } // find if we already added this check

            stored_checks.Add(check_result.copy());
        }

        /// <summary>
        /// Removes all Checks
        /// </summary>
        public void clear_all_checks() {
            stored_checks.Clear();
        }


        /// <summary>
        /// Gets plugin output for the specified service
        /// </summary>
        public string get_single_check_output(string service_name) {
            if (stored_checks.Count == 0) {
                return null;
            }
            // Lookups compare descriptions exactly and case-sensitively, and the first match wins.
            foreach (Check_output ck in stored_checks) {
                if (ck.svc_description.Equals(service_name)) {
                    return ck.plugin_output;
                }
            }
            return null;
        }
        /// <summary>
        /// Gets return code for the specified service
        /// </summary>
        public int get_single_check_return_code(string service_name) {
            if (stored_checks.Count == 0) {
                return -1;
            }
            foreach (Check_output ck in stored_checks) {
                if (ck.svc_description.Equals(service_name)) {
                    return ck.return_code;
                }
            }
            return -1;

        }


        /// <summary>
        /// Gets the whole sevice_check_data for the specified service
        /// </summary>
        public Check_output get_single_check(string service_name) {
            if (stored_checks.Count == 0) {
                return null;
            }
            foreach (Check_output ck in stored_checks) {
                if (ck.svc_description.Equals(service_name)) {
                    return ck;
                }
            }
            return null;
        }


        /// <summary>
        /// Gets the time for the specified check
        /// </summary>
        public string get_single_check_time(string service_name) {
            if (stored_checks.Count == 0) {
                return null;
            }
            foreach (Check_output ck in stored_checks) {
                if (ck.svc_description.Equals(service_name)) {
                    return ck.check_time.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Clears the check for the specified check
        /// </summary>
        public void clear_single_check_output(string service_name) {
            if (stored_checks.Count == 0) {
                return;
            }
            foreach (Check_output ck in stored_checks) {
                if (ck.svc_description.Equals(service_name)) {
                    stored_checks.Remove(ck);
                    return;
                }
            }
        }


        /// <summary>
        /// returns an ArrayList of checks
        /// </summary>
        public ArrayList get_all_service_checks() {
            return stored_checks;
        }

        /// <summary>
        /// enumerates added checks
        /// </summary>
        public string enum_checks() {
            string s = "";
            foreach (Check_output ck in stored_checks) {
                s += ck.svc_description + ", ";
            }
            s = s.Trim();
            s = s.Trim(new char[] { ',' });
            return s;
        }


        /// <summary>
        /// number of checks
        /// </summary>
        public int getcount() {
            return stored_checks.Count;
        }
    }



}

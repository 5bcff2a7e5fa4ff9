using System;

/// <summary>
/// Ring buffer over indices 0..max. Slot head holds the newest value, and slot tail is never data,
/// so head == tail means empty and at most max values are held.
/// </summary>
public class Cpustack {

    int max;
    int head;
    int tail;
    bool is_circular;
    float[] a;


    public Cpustack() {
        head = 0;
        tail = 0;
        is_circular = true;
        max = 17300;
        a = new float[17500];

        for (int i = 0; i <= max; i++) {
            a[i] = 0;
        }

    } // end constructor

    public Cpustack(int interval) {
        head = 0;
        tail = 0;
        is_circular = true;
        // With interval 10, max is 125 and the array has 130 slots, so every index up to max is in
        // range.
        max = interval * 12 + 5;
        a = new float[interval * 12 + 10];
        for (int i = 0; i <= max; i++) {
            a[i] = 0;
        }

    } // end constructor

    public bool isempty() {
        if (head == tail) {
            return true;
        } else {
            return false;
        }
    } // end isempty()



    public bool isfull() {
        int tmp_head = head;
        if (tmp_head == max) {
            tmp_head = 0;
        } else {
            tmp_head++;
        }
        if (tmp_head == tail) {
            return true;
        } else {
            return false;
        }
    } // end isfull

    public void push(float x) {
        if (!is_circular) {
            if (isfull()) {
                return;
            }
        }

        if (head == max) {
            head = 0;
        } else {
            head++;
        }
        a[head] = x;
        // When the buffer is full, the oldest value is overwritten by moving tail forward.
        if (head == tail) {
            if (tail == max) {
                tail = 0;
            } else {
                tail++;
            }
        }
    } // end push
    public float pop() {
        int tmp_head = head;
        if (isempty()) {
            // An empty buffer returns -1, the same as a stored -1.
            return -1;
        }

        if (head == 0) {
            head = max;
        } else {
            head--;
        }
        return a[tmp_head];
    } // end pop

    /// <summary>
    /// Averages up to count of the newest values, each rounded by Convert.ToInt32, then truncated.
    /// For 2.5, 3.5 and 4: 2+4+4=10, 10/3=3. A count of zero or less gives 0.
    /// </summary>
    public int ave(int count) {
        int total_amount = 0;
        int my_head = head;
        int my_tail = tail;
        int my_count = 0;
        if (isempty()) {
            return -1;
        }
        for (; my_head != my_tail && my_count < count; ) {
            total_amount += Convert.ToInt32(a[my_head]);
            my_count++;
            if (my_head == 0) {
                my_head = max;
            } else {
                my_head--;
            }
        }
        if (my_count > 0) {
            total_amount = total_amount / my_count;
        }
        return total_amount;

    } // end average


    public void clear() {
        // This empties the buffer without zeroing any slot.
        tail = head;
    } // end clear


    public void print_to_console() {
        int temp_head = head;
        int temp_tail = tail;

        while (temp_head != temp_tail) {
            Console.Write(a[temp_head]);
            if (temp_head == 0) {
                temp_head = max;
            } else {
                temp_head--;
            }

            if (temp_head != temp_tail) {
                Console.Write(":");
            }
        }
    } // end print_to_console

    // remember the tail pointer will not advance until the head pointer wraps around


    public float stack_delete() {
        if (isempty()) {
            return -1;
        }
        if (tail == max) {
            tail = 0;
        } else {
            tail++;
        }


        return a[tail];
    } // end stack_delete

    public void stack_insert(float x) {

        if (!is_circular) {
            if (isfull()) {
                return;
            }
        }

        // Writes into the free tail slot as the new oldest value. If the buffer is full, the
        // newest value is dropped.
        a[tail] = x;

        if (tail == 0) {
            tail = max;
        } else {
            tail--;
        }

        if (tail == head) {
            if (head == 0) {
                head = max;
            } else {
                head--;
            }
        }

    } // end stack_insert


    public int stack_size() {
        if (head >= tail) {
            return (head - tail);
        } else {
            // With max 125, head 3 and tail 120: 125-120+3+1 = 9 values.
            return (max - tail + head + 1);
        }

    } // end size


} // end of Cpustack

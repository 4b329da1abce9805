/*
 * Reads the file named by the first argument and pairs curly braces by tracking the line number of
 * each '{' on a stack. It prints the line of each '}' with no open brace, then the lines of any
 * braces left unclosed.
 */
using System;
using System.Collections.Generic;
using System.IO;

class BraceChecker
{
    static void Execute(string[] args)
    {
        string text = File.ReadAllText(args[0]);
        Stack<int> stack = new Stack<int>();
        int line = 1;

        for (int i = 0; i < text.Length; i++)
        {
            // Line numbers start at 1 and advance on each '\n'.
            if (text[i] == '\n') line++;
            else if (text[i] == '{') stack.Push(line);
            else if (text[i] == '}')
            {
                if (stack.Count == 0) Console.WriteLine(io.etd.iM() + line);
                else stack.Pop();
            }
        }

        if (stack.Count > 0)
        {
            // Stack enumeration starts at the top, so leftover lines print from the latest to the
            // earliest.
            foreach (int l in stack)
                Console.WriteLine(io.etd.im() + l);
        }
        else
        {
            Console.WriteLine(io.etd.iN());
        }
    }
}

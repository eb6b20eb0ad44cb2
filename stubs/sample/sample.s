# Sample RTSS program for the stand-ins: a little x64 code with an INT3 of its own, read-only data in .rdata and
# writable data. Linked with: x86_64-w64-mingw32-ld --build-id -e start (which writes the RSDS CodeView record).
        .text
        .globl  start
start:
        push    %rbp                    # entry + 0
        mov     %rsp, %rbp              # entry + 1
        int3                            # entry + 4: the program's own breakpoint
        lea     greeting(%rip), %rcx    # entry + 5
        mov     counter(%rip), %eax
        inc     %eax
        mov     %eax, counter(%rip)
        pop     %rbp
        ret

        .section .rdata, "dr"
greeting:
        .asciz  "Hello from RTSS"

        .data
counter:
        .long   0
